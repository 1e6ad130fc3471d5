namespace NetFSTools.FAT {
using System;

	/// <summary>
	/// Exception to raise when FAT tables does not match in SetFatIndex method.
	/// </summary>
	public class FATTablesDifferentException : Exception
	{
		/// <summary>
		/// See base class.
		/// </summary>
		public FATTablesDifferentException(string message)
			: base(message)
		{} 
	}
}
