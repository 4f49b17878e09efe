/*
 * Exceptions for camera failures carry the error code that Module1 reports at the moment they are
 * created. Raise turns a reported InvalidArguments error into an ArgumentException and any other
 * error into a CameraException.
 */
using System;

namespace Imaging.Model
{
	public partial class CameraException
		: Exception
	{
		public CameraException(string message)
			: base(message)
		{
			// The code is captured at construction, so later Module1 calls do not change what
			// ErrorCode returns.
			errorCode = LastErrorCode;
		}

		public CameraException()
			: base(LastErrorMessage)
		{
			errorCode = LastErrorCode;
		}

		public static void Raise()
		{
			if (CameraError.InvalidArguments == LastErrorCode)
				throw new ArgumentException(LastErrorMessage);

			throw new CameraException();
		}

		public static void Raise(string argumentName)
		{
			// The optional argument name is passed on to the ArgumentException.
			if (CameraError.InvalidArguments == LastErrorCode)
				throw new ArgumentException(LastErrorMessage, argumentName);

			throw new CameraException();
		}

		public CameraError ErrorCode
		{
			get { return errorCode; }
		}

		public static CameraError LastErrorCode
		{
			get { return (CameraError)Module1.ErrorCode; }
		}

		public static string LastErrorMessage
		{
			get { return Module1.ErrorMessage; }
		}

		private readonly CameraError errorCode;
	}
}
