/*
 * Declares a BindingList<T> subclass that adds no members of its own.
 */
using System;
using System.ComponentModel;

namespace TIDA.Collections
{
    public class EnhancedBindingList<T>
        : BindingList<T>
    {
    }
}
