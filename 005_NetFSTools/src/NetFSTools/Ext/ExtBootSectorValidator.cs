/*
 * Scanner validator for ext boot sectors: it reports the Ext class with Hard complexity and marks
 * a segment Valid exactly when ExtBootSector.IsExtBootSector accepts it.
 */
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

		/// <summary>
		/// A null segment throws; context and tagValue are neither read nor changed.
		/// </summary>
		public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref uint tagValue)
		{
			if (null == data)
			{
				throw new System.ArgumentNullException("ExtBootSectorValidator.Segment is null");
			}

			if (ExtBootSector.IsExtBootSector(data))
			{
				return EStructureValidationStatus.Valid;
			}

			return EStructureValidationStatus.Invalid;
		}
	}
}
