using System;

namespace NetFSTools
{
	/// <summary>
	/// Progress of extending an output file with zeros.
	/// </summary>
	public class FillZeroArgs : EventArgs
	{
		public FillZeroArgs(bool isFillZero, long requiredSize, int progressInPercents)
		{
			IsFillZero = isFillZero;
			RequiredSize = requiredSize;
			ProgressInPercents = progressInPercents;
		}

		/// <summary>
		/// True while zeros are being written, false when it ends.
		/// </summary>
		public bool IsFillZero { get; private set; }

		public long RequiredSize { get; private set; }

		public int ProgressInPercents { get; private set; }
	}
}
