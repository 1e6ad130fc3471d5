using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Common;

namespace NetFSTools
{
	/// <summary>
	/// Reads the partition tables and NTFS boot sectors that the scan found, and reports each
	/// partition it can place through NotifyFoundPartition. Work stops between structures on a stop
	/// request, and a pause is only entered between structures.
	/// </summary>
	[ManageableJobPausable]
	[ManageableJobStopable]
	public class BasePartitionFinder : PartitionFinder
	{
		/// <summary>
		/// Allocated in JobProc with the context sector size before any read. Every read overwrites
		/// it, so one read's data must be used before the next read.
		/// </summary>
		private Segment __TmpSectorBuffer;
		private Segment __TmpMFTBuffer = new Segment(NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE);
		private NTFSBootSectorValidator __NTFSBootSectorValidator = new NTFSBootSectorValidator();
		private MBRValidator __MBRValidator = new MBRValidator();

		public BasePartitionFinder(FSScannerContext Context, int ReportingPeriod)
			:base(Context, 1, ReportingPeriod)
		{ }

		/* In order to learn more about FS we need:
		 * - where the partition begins
		 * - how big it is.
		 * We know these two for NTFS from boot sector, though it must be checked that is is really NTFS FS.
		 * We taking upper structures of 'PartitionFS' class, because the MBRValidator-s also returns one,
		 * and then checking for NTFSBootSectorValidator-s.
		 */
		private bool ReadNTFSBootSector(ILinearSpace LinearSpace, ulong AbsolutePosition, ref NTFSBootSector Result)
		{
			try
			{
				LinearSpace.ReadData(AbsolutePosition, 512, __TmpSectorBuffer);
				uint SectorSize = 0;
				// Any status other than Invalid is accepted. A read or parse exception is reported
				// as false, not thrown.
				if (__NTFSBootSectorValidator.Validate(__TmpSectorBuffer, null, ref SectorSize) != EStructureValidationStatus.Invalid)
				{
					Result = new NTFSBootSector(__TmpSectorBuffer);
					return true;
				}
				else
					return false;
			}
			catch 
			{
				return false;
			}
		}

		private bool ReadMBR(ILinearSpace LinearSpace, ulong AbsolutePosition, ref MasterBootRecord Result)
		{
			try
			{
				LinearSpace.ReadData(AbsolutePosition, 512, __TmpSectorBuffer);
				uint SectorSize = 0;
				if (__MBRValidator.Validate(__TmpSectorBuffer, null, ref SectorSize) != EStructureValidationStatus.Invalid)
				{
					Result = (MasterBootRecord)Marshal.PtrToStructure(__TmpSectorBuffer.Data, typeof(MasterBootRecord));
					return true;
				}
				else
					return false;
			}
			catch
			{
				return false;
			}
		}

		private bool CheckMFT(NTFSBootSector BootSector, ulong PartitionStartSector, uint SectorSize, ILinearSpace LinearSpace)
		{
			try
			{
				// Example: MFTlcn 4, ClusterSize 4096, start sector 2048, SectorSize 512 gives
				// 16384 + 1048576 = 1064960.
				LinearSpace.ReadData(BootSector.MFTlcn * BootSector.ClusterSize + PartitionStartSector * SectorSize, __TmpMFTBuffer.Size, __TmpMFTBuffer);

				NTFSFileEntry MFTEntry = new NTFSFileEntry(__TmpMFTBuffer, SectorSize, false, NetFSConstants.NTFS_MFT_REF_UNKNOWN);
				// The record counts as the MFT only if one of its file name attributes is exactly
				// "$MFT".
				foreach (NTFSFileNameAttr FileNameAttr in MFTEntry.EnumFileNames())
					if (FileNameAttr.FileName == "$MFT")
						return true;

				return false;
			}
			catch
			{
				return false;
			}
		}

		protected override void JobProc(object Params)
		{
			SetupActionAndIncrement("Searching partitions");

			uint SectorSize = Context.SectorSize;

			Dictionary<uint, FSStructure> PartStructures = new Dictionary<uint, FSStructure>();
			List<uint> CheckedNTFSSectors = new List<uint>();
			// With no PartitionFS structures there is nothing to inspect, so progress is set
			// complete and the job ends.
			if (Context.StructuresByClass.ContainsKey(EStructureClass.PartitionFS))
			{
				foreach (FSStructure S in Context.StructuresByClass[EStructureClass.PartitionFS].EnumItems())
					PartStructures[S.Sector] = S;
			}
			else
			{
				SetupPercent(100);
				return;
			}

			//use this temporary buffer for reading sectors and checking - this prevents
			//memory fragmentation caused by allocating a lot of temp buffers
			__TmpSectorBuffer = new Segment(SectorSize);

			// Any partial trailing sector is dropped, so bounds checks use whole sectors only.
			ulong SectorsPresent = Context.Space.Size / SectorSize;
			//check FS-es which are in PartitionFS structure list, not structures list as whole!
			uint Index = 0, FSObjectsInspected = (uint)Context.StructuresByClass[EStructureClass.PartitionFS].Count;
			foreach (FSStructure S in Context.StructuresByClass[EStructureClass.PartitionFS].EnumItems())
			{
				// Computed before Index is incremented, so the first structure reports 0%. The
				// widening keeps Index * 100 from overflowing a uint.
				SetupPercent((uint)(((UInt64)Index) * 100 / FSObjectsInspected));
				if (IsStopping)
					break;
				//pausing may be done in between of structures
				EnterPausableSection();
				Index++;
				//try do discover the partitions, only if the structure is not a part of an NTFS partition
				if (!CheckedNTFSSectors.Contains(S.Sector))
				{
					// Sectors already confirmed as an NTFS backup boot sector are skipped, so one
					// volume is reported once.
					if (S.GetValidator(Context) as MBRValidator != null)
					{
						ulong Position = S.Sector;
						Position *= SectorSize;
						MasterBootRecord mbr = new MasterBootRecord();
						if (ReadMBR(Context.Space, Position, ref mbr))
						{
							//process primary partitions
							int PartIndex;
							// Only the four primary entries are read. Extended partition chains
							// are not followed.
							for (PartIndex = 0; PartIndex < 4; PartIndex++)
							{
								byte pT = mbr.entries[PartIndex].partition_type;
								// starting_sector is relative to the sector holding this MBR. At
								// 512-byte sectors, the 16-sector minimum is 8K.
								ulong StartSector = mbr.entries[PartIndex].starting_sector, nSectors = mbr.entries[PartIndex].sectors_count;
								//the partition has to be at least 8K large and lie inside the space
								if (nSectors < 16 || S.Sector + StartSector + nSectors > SectorsPresent)
									continue;
								//do not process extended and unknown partition types
								if (pT == 0x0F || pT == 0x05 || pT == 0x00)
									continue;
								//skip partition if the boot state is not acceptable
								if (mbr.entries[PartIndex].boot_state != 0x00 && mbr.entries[PartIndex].boot_state != 0x80)
									continue;
								//test if the partition exists already by scanning
								if (PartStructures.ContainsKey(S.Sector + mbr.entries[PartIndex].starting_sector) && PartStructures[S.Sector + mbr.entries[PartIndex].starting_sector].GetValidator(Context) is NTFSBootSectorValidator)
									continue;
								// Entries whose start already holds a scanned NTFS boot sector are
								// skipped above, since the NTFS branch reports them.
								PartitionInfo pI = new PartitionInfo();
								pI.Status = EPartitionStatus.Poor;
								pI.StartingSector = S.Sector + mbr.entries[PartIndex].starting_sector;
								pI.SectorCount = mbr.entries[PartIndex].sectors_count;
								pI.PartitionType = EPartitionType.UNKPartition;
								if (pT == 0x07 /*NTFS*/)
									pI.PartitionType = EPartitionType.NTFSPartition;
								else if (pT == 0x01 /*FAT12*/)
									pI.PartitionType = EPartitionType.FAT12Partition;
								else if (pT == 0x04 || pT == 0x06 || pT == 0x0E /*FAT16*/)
									pI.PartitionType = EPartitionType.FAT16Partition;
								else if (pT == 0x0B || pT == 0x0C /*FAT32*/)
									pI.PartitionType = EPartitionType.FAT32Partition;
								else if (pT == 131 /*Ext2*/)
									pI.PartitionType = EPartitionType.Ext2Partition;
								//try to find backup boot record
								if (pI.PartitionType == EPartitionType.UNKPartition)
								{
									// For an unknown type the last sector is probed for an NTFS
									// backup boot sector. Example: start 2048, count 1000 probes
									// sector 3047. Each passed check raises Status one step from
									// Poor.
									Position = pI.StartingSector + pI.SectorCount - 1;
									Position *= SectorSize;
									NTFSBootSector BackupBootSector = null;
									if (ReadNTFSBootSector(Context.Space, Position, ref BackupBootSector))
									{
										pI.Status += 1; //we've found NTFS boot sector so this one is FS
										if (CheckMFT(BackupBootSector, pI.StartingSector, SectorSize, Context.Space))
											pI.Status += 1;
									}
								}
								NotifyFoundPartition(pI);
							}
						}
					}
					// This is not an else branch, so both validator tests run for every structure.
					if (S.GetValidator(Context) as NTFSBootSectorValidator != null)
					{
						//is NTFS - we may check and try to find another NTFS records
						ulong Position = S.Sector;
						Position *= SectorSize;
						// The sector is marked before the read, so it is not revisited even if the
						// read fails.
						CheckedNTFSSectors.Add(S.Sector);
						NTFSBootSector bootSector = null;
						if (ReadNTFSBootSector(Context.Space, Position, ref bootSector))
						{
							PartitionInfo pI = new PartitionInfo();
							pI.PartitionType = EPartitionType.NTFSPartition;
							pI.SectorCount = (uint)bootSector.NumberOfSectors;
							pI.StartingSector = S.Sector;
							pI.Status = EPartitionStatus.Poor;   //no MFT check yet nor backup check

							bool CheckCurrMFT = false;
							bool BackupChecked = false;
							// The backup boot sector is expected right after NumberOfSectors.
							// Example: boot sector at 2048 with 1000 sectors looks at 3048.
							uint NextPotentialNTFSSector = S.Sector + (uint)bootSector.NumberOfSectors;
							if (PartStructures.ContainsKey(NextPotentialNTFSSector))
							{
								if (PartStructures[NextPotentialNTFSSector].GetValidator(Context) as NTFSBootSectorValidator != null)
								{
									//check the backup boot sector at the partition end
									BackupChecked = true;
									Position = NextPotentialNTFSSector;
									Position *= SectorSize;
									NTFSBootSector BackupBootSector = null;
									if (ReadNTFSBootSector(Context.Space, Position, ref BackupBootSector))
										if (BackupBootSector.NumberOfSectors == bootSector.NumberOfSectors &&
											BackupBootSector.VolumeSerialNumber == bootSector.VolumeSerialNumber)
									{
										// Size and serial both match, so the pair is taken as one
										// volume. The backup sector is marked checked so the loop
										// skips it when reached.
										pI.Status = EPartitionStatus.LooksGood; //though do not care about backup
										CheckedNTFSSectors.Add(NextPotentialNTFSSector); //because there is no need to process it again
									}
								}
							}

							//test for MFT at the partition start, if it's weekly initialized
							if (!BackupChecked && pI.StartingSector > bootSector.NumberOfSectors)
							{
								if (CheckMFT(bootSector, pI.StartingSector - bootSector.NumberOfSectors, SectorSize, Context.Space))
								{
									pI.StartingSector = (uint)(pI.StartingSector - bootSector.NumberOfSectors);
									pI.Status = EPartitionStatus.LooksGood;
								}
								// Once the earlier start has been probed, the MFT at the current
								// start is not tested, whatever the outcome.
								CheckCurrMFT = true;
							}
							// This runs also after a confirmed backup pair, lifting Status one
							// step above LooksGood.
							if (!CheckCurrMFT)
								if (CheckMFT(bootSector, pI.StartingSector, SectorSize, Context.Space))
									pI.Status += 1; //MFT check passed

							NotifyFoundPartition(pI);
						}
					}
				}
				//completed
				LeavePausableSection();
				if (IsStopping)
					break;
			}
			SetupPercent(100);
		}

		public override string AlgorithmName { get { return @"Advanced partition searching"; } }
	}
}
