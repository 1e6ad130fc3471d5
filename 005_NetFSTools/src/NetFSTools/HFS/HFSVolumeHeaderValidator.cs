/*
 * Recognises an HFS volume header by reading two 16-bit values from the start of a segment and
 * reporting Valid or Invalid according to HFSVolumeHeader.IsHFSVolumeHeader.
 */
using Common;
using NetFSTools.HFS.Utils;

namespace NetFSTools.HFS {

	[System.Serializable]
	public class HFSVolumeHeaderValidator : FSStructureValidator {
		
		#region FSStructureValidator Members

		public override EStructureClass Class {
			get { return EStructureClass.HFS; }
		}

		public override EStructureComplexity Complexity {
			get { return EStructureComplexity.Hard; }
		}

		 /// <summary>
		 /// A null segment throws instead of returning Invalid, and tagValue is never changed.
		 /// </summary>
		 public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref uint tagValue) {
			
			if(data == null) {
				throw new System.ArgumentNullException("HFSVolumeHeaderValidator c-tor. Segment is null");
			}

			// The signature comes from byte offset 0 and the version from offset 2.
			short signature = CustomMarshaler.ReadInt16(data.Data);
			short version = CustomMarshaler.ReadInt16(data.Data, 2);

			if(HFSVolumeHeader.IsHFSVolumeHeader(signature, version)) {
				return EStructureValidationStatus.Valid;
			}

			return EStructureValidationStatus.Invalid;
		}

		#endregion
	}
}
