/*
 * Checks a FAT volume: it reads the boot sector, confirms that a FAT type can be determined, then
 * samples sectors of every FAT copy and compares the copies pairwise. Progress and problems go out
 * through Emit and the progress calls. IsPartitionOK holds the outcome after JobProc. FAT
 * positions are sector numbers passed straight to ReadClusters, so the space must have one sector
 * per cluster.
 */
using System;
using System.Runtime.InteropServices;
using Common;
using NetFSTools.FAT;

namespace NetFSTools
{
    public class FATCheckerJob : BaseSpaceCheckerJob
    {

        /// <summary>
        /// These set the upper bound on sampled sectors per FAT and the minimum agreement ratio the
        /// samples must reach.
        /// </summary>
        private static int CHECK_MAX_FAT_SECTORS = 100;
        private static float MIN_FAT_EQUAL = 0.75f;

        private bool __PartitionOK;

        public FATCheckerJob(IClusterSpace Space, int ReportPeriod)
            : base(Space, 2, ReportPeriod)
        {
        }

        protected override void JobProc(object Context)
        {
            SetupActionAndIncrement("Checking FAT boot sector...");
            Emit(ESpaceCheckerMessageType.fscmtNotify, "Checking FAT boot sector...");
            SetupPercent(0);

            FATType fatType = FATType.FAT12;
            Segment bootSecSegment = new Segment(Space.ClusterSize);
            try
            {
                Space.ReadClusters(0, 1, bootSecSegment);
            }
            catch
            {
                Emit(ESpaceCheckerMessageType.fscmtError, "Fat boot sector read error");
                __PartitionOK = false;
                return;
            }

            if (FATStruc.DetermineFatType(bootSecSegment, ref fatType))
            {
                SetupActionAndIncrement("Checking main FAT structures...");
                Emit(ESpaceCheckerMessageType.fscmtNotify, "Checking main FAT structures...");

                // Both layouts are decoded from one buffer. The FAT16 fields come first, and the
                // FAT32 size is used only where the 16-bit FAT size is 0.
                FATStruc.SFAT16BootSector bootSector16 =
                    (FATStruc.SFAT16BootSector) Marshal.PtrToStructure(bootSecSegment.Data, typeof (FATStruc.SFAT16BootSector));
                FATStruc.SFAT32BootSector bootSector32 =
                    (FATStruc.SFAT32BootSector) Marshal.PtrToStructure(bootSecSegment.Data, typeof (FATStruc.SFAT32BootSector));

                // With no FAT copies, the comparison is skipped and the result field is left as it
                // was.
                if (bootSector16.bpb.fats != 0)
                {
                    int fatNumSectors = bootSector16.bpb.sectors_per_fat;
                    if (fatNumSectors == 0)
                    {
                        fatNumSectors = (int) bootSector32.ebpb.fat_size_in_sectors;
                    }

                    // Sampling uses a fixed stride. With 1001 FAT sectors the step is (1001 -
                    // 1)/100 = 10, so sectors 0, 10, ..., 990 give 100 samples. The loop stops
                    // below fatNumSectors - 1.
                    int fatCheckSectordStep = 1;
                    if (fatNumSectors > CHECK_MAX_FAT_SECTORS)
                    {
                        fatCheckSectordStep = (fatNumSectors - 1)/CHECK_MAX_FAT_SECTORS;
                    }

                    int[] fatStartSectorOffsets = new int[bootSector16.bpb.fats];
                    Segment[] fatSegments = new Segment[bootSector16.bpb.fats];

                    for (int i = 0; i < bootSector16.bpb.fats; i++)
                    {
                        // Copy i starts after the reserved sectors and i whole FATs.
                        fatStartSectorOffsets[i] = bootSector16.bpb.reserved_sectors +
                                                   i*fatNumSectors;

                        fatSegments[i] = new Segment(Space.ClusterSize);
                    }

                    int fatSectorsChecked = 0;
                    float fatSectorsCorrect = 0;
                    int fatSectorsCheckedTotal = 0;
                    bool readError = false;
                    while (fatSectorsChecked < fatNumSectors - 1)
                    {
                        SetupPercent((uint) (fatSectorsChecked*100/fatNumSectors));
                        for (int i = 0; i < bootSector16.bpb.fats; i++)
                        {
                            try
                            {
                                Space.ReadClusters((ulong) (fatStartSectorOffsets[i] + fatSectorsChecked), 1,
                                                   fatSegments[i]);
                            }
                            catch (Exception)
                            {
                                Emit(ESpaceCheckerMessageType.fscmtError, "Fat copy #" + (i + 1) + " read error");
                                readError = true;
                                // Skips the remaining copies for this sample. Sampling continues,
                                // but readError forces the final result to false.
                                break;
                            }
                        }

                        // Counts the equal pairs among all copies; with two FATs each sample adds
                        // 0 or 1, so the ratio is the fraction of matching samples.
                        int equalCount = 0;
                        for (int i = 0; i < bootSector16.bpb.fats - 1; i++)
                        {
                            for (int j = i + 1; j < bootSector16.bpb.fats; j++)
                            {
                                if (fatSegments[i].IsMemEqual(fatSegments[j], false))
                                {
                                    equalCount = equalCount + 1;
                                }
                            }
                        }

                        fatSectorsCorrect += equalCount;
                        fatSectorsChecked += fatCheckSectordStep;
                        fatSectorsCheckedTotal += 1;
                    }

                    __PartitionOK = false;
                    if (!readError)
                    {
                        // With three copies a sample can add up to 3. If only copy 3 differs
                        // everywhere, pair 1-2 still adds 1 per sample and the ratio of 1.0
                        // passes. A single FAT passes whenever its reads succeed.
                        if (bootSector16.bpb.fats > 1 && fatSectorsCorrect*1.0/fatSectorsCheckedTotal < MIN_FAT_EQUAL)
                        {
                            Emit(ESpaceCheckerMessageType.fscmtError, "Fat copies are different");
                        }
                        else
                        {
                            __PartitionOK = true;
                        }
                    }
                }
                SetupPercent(100);
            }
            else
            {
                // IsPartitionOK is not assigned on this path.
                Emit(ESpaceCheckerMessageType.fscmtError, "Invalid FAT boot sector");
                return;
            }
        }

        public bool IsPartitionOK
        {
            get { return __PartitionOK; }
        }
    }
}
