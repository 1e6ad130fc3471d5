namespace NetFSTools.Ext
{
	using NetFSTools;
	using Common;

	[System.Serializable]
	public class ExtBootSectorValidator : FSStructureValidator
	{
		public override EStructureClass Class
		{
			get
			{
				return EStructureClass.Ext;
			}
		}

		public override EStructureComplexity Complexity
		{
			get
			{
				return EStructureComplexity.Hard;
			}
		}

		public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref uint tagValue)
		{
			if (null == data)
			{
				throw new System.ArgumentNullException("ExtBootSectorValidator.Segment is null");
			}

			ExtSuperblock extsb;
			try
			{
				extsb = new ExtSuperblock(data);
			}
			catch (System.Exception)
			{
				// Not a superblock: its block size is out of range.
				return EStructureValidationStatus.Invalid;
			}
			if (ExtBootSector.IsExtBootSector(extsb.CommonFields))
			{
				return EStructureValidationStatus.Valid;
			}

			return EStructureValidationStatus.Invalid;
		}
	}
}
