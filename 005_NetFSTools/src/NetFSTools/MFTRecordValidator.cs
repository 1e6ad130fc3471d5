/*
 * Recognizes NTFS MFT file records in scanned data. As an IFileInformationProvider, it also parses
 * one such record inside a larger buffer and reports whether the record is deleted or a directory,
 * its name, its cluster size, and where its data or index starts. It then chooses the scanner
 * validator best suited to that data: a signature validator whose extension matches the file name,
 * or the INDX record validator for directories.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace NetFSTools
{
	[Serializable]
	public class MFTRecordValidator : FSStructureValidator, IFileInformationProvider
	{
		public MFTRecordValidator() { }
		public MFTRecordValidator(SerializationInfo info, StreamingContext context) { }
		#region Description

		public override EStructureClass Class
		{
			get
			{
				return EStructureClass.NTFS;
			}
		}

		public override EStructureComplexity Complexity
		{
			get
			{
				return EStructureComplexity.Medium;
			}
		}

		/// <summary>
		/// Zero and the INDX magic are rejected after the general magic check, so INDX blocks are
		/// left to INDXRecordValidator. The 16-bit offset at 0x14 and the 32-bit field at 0x18 must
		/// both be multiples of 8.
		/// </summary>
		public override EStructureValidationStatus Validate(Common.Segment Data, FSScannerContext Context, ref uint TagValue)
		{
			NTFS_RECORD_TYPES F = (NTFS_RECORD_TYPES)System.Runtime.InteropServices.Marshal.ReadInt32(Data.Data, 0);
			if (!NTFSFileEntry.is_valid_mft_magic(F)) return EStructureValidationStatus.Invalid;
			if (F == 0 || F == NTFS_RECORD_TYPES.magic_INDX) return EStructureValidationStatus.Invalid;

			UInt16 usaOffset = (UInt16)System.Runtime.InteropServices.Marshal.ReadInt16(Data.Data, 0x14);
			if ((usaOffset & 7) != 0) return EStructureValidationStatus.Invalid;

			UInt32 s = (UInt32)System.Runtime.InteropServices.Marshal.ReadInt32(Data.Data, 0x18);
			if ((s & 7) != 0) return EStructureValidationStatus.Invalid;

			TagValue = (UInt32)System.Runtime.InteropServices.Marshal.ReadInt16(Data.Data, 6);

			return EStructureValidationStatus.LooksLike;
		}
		#endregion

		/// <summary>
		/// Shared by every instance and every call. Each GetFileBaseInformation reads its record
		/// into this one 1024-byte buffer, overwriting the previous record.
		/// </summary>
		internal static Common.Segment __StructureSegment = new Common.Segment(NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE);

		#region IFileInformationProvider Members

		public bool GetFileBaseInformation(Common.Segment StructureContainingBuffer, uint StructureOffset, FSScannerContext Context, ref bool IsDirectory, ref bool IsDeleted, ref string FileName, ref ulong FileStartAbsoluteAddress, ref uint ClusterSize, ref uint SkipBytes, ref int PreferredValidatorIndex)
		{
			IList<FSStructureValidator> VS = Context.Validators;
			// The record must end strictly before the end of the buffer. With a Size of 4096, an
			// offset of 3072 gives 4096, which is not less, so the method returns false.
			if (StructureOffset + NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE < StructureContainingBuffer.Size)
			{
				bool ret = true;
				try
				{
					StructureContainingBuffer.ReadData(StructureOffset, NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE, __StructureSegment);
					NTFSFileEntry Entry = new NTFSFileEntry(__StructureSegment, Context.SectorSize, false, NetFSConstants.NTFS_MFT_REF_UNKNOWN);
					SkipBytes = NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE;

					IsDeleted = Entry.IsDeleted;
					IsDirectory = Entry.IsDirectoryEntry;

					// For deleted entries, only the two flags and SkipBytes are reported. Cluster
					// size, name and address are filled in only while each step succeeds, and an
					// unknown cluster size (0) stops the chain.
					if (!IsDeleted)
					{
						ClusterSize = Entry.DetermineClusterSize();
						if (ClusterSize != NetFSConstants.CLUSTER_SIZE_UNKNOWN)
						{
							FileName = Entry.DetermineFileName();
							if (FileName != null)
							{
								if (!IsDirectory)
								{
									// For example, a data start cluster of 100 with 4096-byte
									// clusters gives address 409600. The first matching validator
									// wins, and PreferredValidatorIndex is left untouched if no
									// validator matches.
									FileStartAbsoluteAddress = Entry.DetermineDataStartCluster() * ClusterSize;
									for (int i = 0; i < VS.Count; i++)
									{
										FSStructureValidator V = VS[i];
										if (V is BaseFileSignatureValidator)
										{
											BaseFileSignatureValidator signatureValidator = (BaseFileSignatureValidator)V;
											if (signatureValidator.CheckFileNameExtension(FileName))
											{
												PreferredValidatorIndex = i;
												break;
											}
										}
									}
								}
								else
								{
									FileStartAbsoluteAddress = Entry.DetermineINDXStartCluster() * ClusterSize;
									for (int i = 0; i < VS.Count; i++)
									{
										FSStructureValidator V = VS[i];
										if (V is INDXRecordValidator)
										{
											PreferredValidatorIndex = i;
											break;
										}
									}
								}
							}
						}
					}
					GC.SuppressFinalize(Entry);
				}
				catch
				{
					// Any exception during parsing yields false, but out values that were already
					// set before it stay changed.
					ret = false;
				}
				return ret;
			}
			else return false;
		}

		#endregion
	}
}
