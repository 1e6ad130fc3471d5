namespace NetFSTools
{
	using Common;

	public class OSFileSpaceException : System.ComponentModel.Win32Exception
	{
		public OSFileSpaceException(int error, string errorMessage, string sourceName) : base(error, errorMessage)
		{
			SourceName = sourceName;
		}

		public string SourceName { get; set; }
	}
}
