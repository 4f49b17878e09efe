/*
 * Contract for a region of interest that can be hit-tested, moved, drawn and analysed over an
 * enumerated image's pixels. It carries a list of assigned setting names, with add, remove and
 * toggle operations and its own change event, beside property-change notifications.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.ComponentModel;

using Imaging.Model.Analysis;
using Imaging.Model.Images;

using TIDA.Serialization.Xml;

namespace Imaging.Model.Regions
{
    public interface IRegionOfInterest
        : IComparable, INotifyPropertyChanged
    {
        event ListChangedEventHandler AssignedSettingsChanged;

        IList<String> AssignedSettings { get; set;}
        Boolean Highlighted { [return: MarshalAs(UnmanagedType.U1)] get; [param: MarshalAs(UnmanagedType.U1)] set; }
        /// <summary>
        /// RegionOfInterestCollection sets this on insert and resets it to -1 when the region
        /// leaves.
        /// </summary>
        Int32 Index { get; set; }
        Boolean IsValid { [return: MarshalAs(UnmanagedType.U1)] get; }
        String Name { get; }

        [return: MarshalAs(UnmanagedType.U1)]
        Boolean Contains(Point p);
        void Offset(Point p);
        void Draw(Graphics graphics, SizeF scale, SolidBrush[,] flags);

        Double GetAnalysisResult(IAnalyser analyser, IPixelEnumerator pixels);

        void AddSettings(String name);
        void RemoveSettings(String name);
        void ToggleSettings(String name);
    }
}
