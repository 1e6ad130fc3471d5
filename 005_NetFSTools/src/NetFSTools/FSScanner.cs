/*
 * Scans a linear space for known on-disk structures as a pausable, stoppable background job. Start
 * sizes the blocks and creates a ThreadedSpaceReader with three buffers. JobProc takes each filled
 * buffer, runs __ProcessBlock over it one sector at a time, and hands the buffer back to the
 * reader. Each registered validator is tried on every sector, and matches go into the shared
 * FSScannerContext as structures, file or directory signatures, or file and directory placements.
 * Progress, pausing and read errors are passed between the reader, the job and OnScannerException.
 */
using System;
using System.Collections.Generic;
using Common;
using System.Threading;


namespace NetFSTools
{
    [ManageableJobPausableAttribute()]
    [ManageableJobStopableAttribute()]
    public class FSScanner : ReportableThreadJob
    {
        // Data Area
        internal struct ScannerParameters
        {
            public ILinearSpace Space;
            public FSScannerContext Context;
            public uint Granularity;
            public FSScanner Scanner;
        }

        public delegate void OnScannerExceptionProc(FSScannerContext ScannerContext, FSScanner Scanner, ulong pos, Exception E);

        /// <summary>
        /// Backing delegate for OnScannerException; it starts out holding the empty
        /// _OnScanException, so it is not null before any handler is added.
        /// </summary>
        private OnScannerExceptionProc bp;
        private ThreadedSpaceReader    __SpaceReader;

        private ILinearSpace           __ScannedSpace;
        private uint                   __StructuresFound;
        private uint                   __Granularity;
        private FSScannerContext       __ScannerContext;


        // Events Area
        public event OnScannerExceptionProc OnScannerException
        {
            // Lock-free add: the combined delegate is stored only if bp has not changed since it
            // was read; otherwise the loop reads it again and retries, so concurrent subscribers
            // are not lost.
            add
            {
                OnScannerExceptionProc    op;
                OnScannerExceptionProc    nd;

                do
                {
                    op = bp;
                    nd = (OnScannerExceptionProc)Delegate.Combine(op, value);
                }

                while (op != Interlocked.CompareExchange(ref bp, nd, op));
            }
            // Same compare-and-retry loop as add, this time removing the handler.
            remove
            {
                OnScannerExceptionProc    op;
                OnScannerExceptionProc    nd;

                do
                {
                    op = bp;
                    nd = (OnScannerExceptionProc)Delegate.Remove(op, value);
                }

                while (op != Interlocked.CompareExchange(ref bp, nd, op));
            }
        }

        // Constructor Area
        public FSScanner(FSScannerContext Context, int ReportingPeriod)
            : base(1, ReportingPeriod)
        {
            bp = new OnScannerExceptionProc(_OnScanException);
            __ScannerContext = Context;
        }

        // Properties Area
        public uint StructuresFound
        {
            get { return __StructuresFound; }
        }

        // Methods Area
        protected void _OnScanException(FSScannerContext ScannerContext, FSScanner Scanner, ulong pos, Exception E)
        {

        }

        /// <summary>
        /// Reports the reader's position, not the block __ProcessBlock is working on; reads are
        /// queued in buffers, so the reader can be ahead.
        /// </summary>
        public ulong CurrentScannerPosition
        {
            get { return __SpaceReader.CurrentReaderPosition; }
        }

        /// <summary>
        /// Walks the buffer in steps of __Granularity, the sector size. pos is the buffer's byte
        /// offset in the space, so each step's sector is (pos + gran) / __Granularity, truncated to
        /// uint; e.g. pos 10485760 and gran 1024 with 512-byte sectors give sector 20482.
        /// </summary>
        private void __ProcessBlock(Segment Buffer, ulong pos)
        {
            uint gran = 0;
            uint size = Buffer.Size;
            FSStructureValidator validator;
            EStructureValidationStatus status;

            while (gran < size)
            {
                // Stop is checked before every sector, and each sector's work runs inside a
                // pausable section, so pause and stop take effect between sectors.
                if (IsStopping)
                    return;

                EnterPausableSection();

                try
                {
                    Segment s = new Segment(Buffer, gran, __Granularity);
                    EStructureComplexity current_state = EStructureComplexity.Simple;
                    bool registered = false;
                    FSStructure s_registered = new FSStructure();

                    for (int idx = 0; idx < __ScannerContext.Validators.Count; idx++)
                    {
                        validator = __ScannerContext.Validators[idx];

                        EStructureComplexity complexity = validator.Complexity;

                        uint length = 0;

                        // The validator fills length, which is stored with the structure.
                        status = validator.Validate(s, __ScannerContext, ref length);

                        // A Valid result is recorded at once and ends the validator loop. Clearing
                        // registered stops an earlier LooksLike candidate from also being
                        // recorded, and it skips the file-information step below.
                        if (status == EStructureValidationStatus.Valid)
                        {
                            __AddStructure(new FSStructure((uint)((pos + gran) / __Granularity), idx, length),
                                __Granularity,
                                Buffer,
                                gran);

                            registered = false;
                            break;
                        }

                        // Among LooksLike results the highest complexity wins; because of >=, a
                        // later validator of equal complexity replaces an earlier one.
                        if (status == EStructureValidationStatus.LooksLike)
                        {
                            if (complexity >= current_state)
                            {
                                s_registered = new FSStructure((uint)((pos + gran) / __Granularity), idx, length);
                                registered = true;
                                current_state = complexity;
                            }
                        }
                    }

                    if (registered)
                    {
                        __AddStructure(s_registered,
                            __Granularity,
                            Buffer,
                            gran);
                        // If we have a file\directory validator with FileIformation catched on this iteration
                        // we add file start information to file\directory information lists.
                        if (s_registered.GetValidator(__ScannerContext) is IFileInformationProvider)
                        {
                            IFileInformationProvider infoProvider = (IFileInformationProvider)s_registered.GetValidator(__ScannerContext);

                            bool is_dir = false;
                            bool is_symlink = false;
                            string file_name = null;
                            ulong file_size = 0;
                            uint content_sector = 0;
                            uint content_length = __Granularity;
                            int validator_index = -1;

                            if (infoProvider.GetFileBaseInformation(Buffer, gran, __ScannerContext, ref is_dir, ref is_symlink, ref file_name,
                                ref file_size, ref content_sector, ref content_length, ref validator_index))
                            {
                                // An entry is recorded only if it has a name, is not a symlink,
                                // and has a nonzero content sector, a nonzero size and a valid
                                // validator index. The target validator must also match its kind:
                                // a BaseFileSignatureValidator for files or a DirectoryValidator
                                // for directories.
                                if (file_name != null && !is_symlink && content_sector != 0 && file_size != 0 && validator_index >= 0)
                                {
                                    if (!is_dir && __ScannerContext.Validators[validator_index] is BaseFileSignatureValidator)
                                    {
                                        __AddFileInformation(validator_index, (uint)(file_size / __ScannerContext.SectorSize));
                                    }
                                    else if (is_dir && __ScannerContext.Validators[validator_index] is DirectoryValidator)
                                    {
                                        __AddDirectoryInformation(validator_index, (uint)(file_size / __ScannerContext.SectorSize));
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Leaving in finally keeps the pausable section balanced when a validator
                    // throws.
                    LeavePausableSection();
                }

                gran += __Granularity;
            }
        }

        // Methods Area
        protected override void DoOnPause(ManagableThreadJob Job)
        {
            // Pause and resume go to the reader as well as to the base job.
            base.DoOnPause(Job);
            __SpaceReader.Pause();
        }

        protected override void DoOnResume(ManagableThreadJob Job)
        {
            base.DoOnResume(Job);
            __SpaceReader.Resume();
        }

        /// <summary>
        /// Depends on the reader and granularity that Start() sets up before it calls Start(null).
        /// </summary>
        protected override void JobProc(object _Context)
        {
            SetupActionAndIncrement("Scanning drive");
            List<FSStructureValidator> __Validators = __ScannerContext.Validators;

            ulong Size = __ScannedSpace.Size;

            __SpaceReader.Start();

            while (true)
            {
                if (IsStopping)
                {
                    __SpaceReader.Stop();
                    break;
                }

                // Checking if we need to stop, also checking if there is data to process
                // and Breaking if no data to process and reader is completed\stopped
                ThreadedSpaceReader.SpaceReaderQueueElement qel = __SpaceReader.DequeueReadyBuffer();

                // With no ready buffer, the loop ends once the reader reports completion and
                // otherwise polls again at once.
                if (qel == null)
                {
                    if (__SpaceReader.ReadComplete)
                        break;
                    else
                        continue;
                }

                __ProcessBlock(qel.Buffer, qel.SpacePosition);
                // Returning the buffer lets the reader refill it; only three buffers circulate.
                __SpaceReader.EnqueueFreeBuffer(qel.Buffer);
            }

            // Also reached after an early stop, so progress always ends at 100.
            SetupPercent(100);
        }

        private void __SpaceReader_OnReaderProgress(ThreadedSpaceReader Reader, ulong BytesComplete)
        {
            // Multiplying before dividing keeps integer precision, e.g. 2621440000 of 5242880000
            // bytes gives 50.
            ulong percent = BytesComplete * 100;
            percent /= __ScannedSpace.Size;
            SetupPercent((uint)percent);
        }

        void __SpaceReader_OnReaderException(ThreadedSpaceReader Reader, ulong Pos, uint ReadSize, Exception InnerException)
        {
            // Reader failures go to every OnScannerException handler along with the position of
            // the failed read.
            bp(__ScannerContext, this, Pos, InnerException);
        }

        /// <summary>
        /// Routes a match by validator kind. File and directory signatures go to their own lists in
        /// the context, and every other match is stored as a structure with its granularity. Only
        /// that last kind is counted in StructuresFound.
        /// </summary>
        internal void __AddStructure(FSStructure Struc, ulong Granularity, Segment Buffer, uint Position)
        {
            if (Struc.GetValidator(__ScannerContext) is BaseFileSignatureValidator)
            {
                __ScannerContext.AddFileSignatureSector(Struc.ValidatorIndex, Struc.Sector);
            }
            // Special case for FAT Directories:
            // We're using Tag to store temporary validation param
            else if (Struc.GetValidator(__ScannerContext) is DirectoryValidator)
            {
                __ScannerContext.AddDirectorySignature(Struc.ValidatorIndex, Struc.Sector, Struc.Tag);
            }
            else
            {
                __ScannerContext.AddStructure(Struc, Granularity);
                __StructuresFound++;
            }
        }

        internal void __AddFileInformation(int ValidatorIndex, uint StartingSector)
        {
            __ScannerContext.AddFilePlacement(ValidatorIndex, StartingSector);
        }

        internal void __AddDirectoryInformation(int ValidatorIndex, uint StartingSector)
        {
            __ScannerContext.AddDirectoryPlacement(ValidatorIndex, StartingSector);
        }

        /// <summary>
        /// Has to run before the job starts: it fixes the granularity to the context's sector size
        /// and builds the reader over the context's space.
        /// </summary>
        public void Start()
        {
            if (__ScannerContext.Validators.Count == 0)
                throw new Exception("There no validators to start scan process");

            // 5 MiB blocks are rounded down to a whole number of sectors so no sector straddles
            // two buffers, e.g. with 520-byte sectors the tail is 240 and blocks are 5242640
            // bytes.
            uint block_size = 5242880;
            uint tail = block_size % __ScannerContext.SectorSize;

            if (tail != 0)
                block_size -= tail;

            __ScannedSpace = __ScannerContext.Space;
            __Granularity = __ScannerContext.SectorSize;
            // Three buffers circulate between the reader and JobProc.
            __SpaceReader = new ThreadedSpaceReader(__ScannedSpace, block_size, 3);
            __SpaceReader.OnReaderProgress += new ThreadedSpaceReader.OnReaderProgressProc(__SpaceReader_OnReaderProgress);
            __SpaceReader.OnReaderException += new ThreadedSpaceReader.OnReaderExceptionProc(__SpaceReader_OnReaderException);

            Start(null);
        }

        public void RegisterStructureValidator(FSStructureValidator Validator)
        {
            __ScannerContext.AddStructureValidator(Validator);
        }
    } // class FSScanner
} // namespace NetFSTools
