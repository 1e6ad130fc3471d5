/*
 * Gathers the MFT records of one file into a dictionary keyed by record number and answers every
 * query by scanning the attributes of all of them. Initialize resets the set to the base record,
 * then reads that record's attribute lists and loads each record they name through the MFT.
 * InitializeWithEntry instead adds one record at a time. DataDescriptorForName joins a stream's
 * non-resident pieces in VCN order, and StreamSpace turns the descriptor into a linear space over
 * either a compressed or a plain mapping of the clusters.
 */
using System;
using System.Collections.Generic;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// A file over one base MFT record and the extension records its $ATTRIBUTE_LIST names: names, data streams
    /// (resident, non-resident, compressed) and attribute lists.
    /// </summary>
    public class NTFSFile : IFSFile
    {
        /// <summary>
        /// Keyed by MFTRef, so adding a record with the same number replaces the earlier one.
        /// </summary>
        private readonly Dictionary<ulong, NTFSFileEntry> __Entries = new Dictionary<ulong, NTFSFileEntry>();
        private NTFSFileEntry __BaseEntry;
        private IClusterSpace __Space;

        public NTFSFile()
        { }

        /// <summary>
        /// The file of a base record; the extension records are read through the MFT.
        /// </summary>
        public void Initialize(NTFSFileEntry Entry, IClusterSpace Space, NTFSMFT MFT)
        {
            InitializeWithEntry(Entry, Space, true);
            // Records already held are not read again from the MFT.
            foreach (ulong mftRef in MFTRefs)
                if (!__Entries.ContainsKey(mftRef))
                    __Entries[mftRef] = MFT.ReadMFTEntry(mftRef);
        }

        /// <summary>
        /// Adds one record of the file (Reset: forget the records added before).
        /// </summary>
        public void InitializeWithEntry(NTFSFileEntry Entry, IClusterSpace Space, bool Reset)
        {
            if (Entry == null)
                throw new ArgumentNullException("Entry");
            if (Reset)
            {
                __Entries.Clear();
                __BaseEntry = null;
            }
            __Space = Space;
            __Entries[Entry.MFTRef] = Entry;
            // The first record added stands as the base until a record marked as base arrives, and
            // each later base record takes its place.
            if (__BaseEntry == null || Entry.IsBaseEntry)
                __BaseEntry = Entry;
        }

        public NTFSFileEntry BaseEntry
        {
            get { return __BaseEntry; }
        }

        public IDictionary<ulong, NTFSFileEntry> Entries
        {
            get { return __Entries; }
        }

        protected IClusterSpace Space
        {
            get { return __Space; }
        }

        public IEnumerable<NTFSAttrListAttr> EnumAttrLists()
        {
            foreach (NTFSFileEntry entry in __Entries.Values)
                foreach (NTFSTransport t in entry.Attributes)
                {
                    if (t.Type != ATTR_TYPES.AT_ATTRIBUTE_LIST)
                        continue;
                    if (t is NTFSResidentTransport)
                    {
                        var r = (NTFSResidentTransport)t;
                        // A resident list's value lies inside the record's own segment, at the
                        // attribute's offset plus its value offset.
                        yield return new NTFSAttrListAttr(r.Segment, r.Offset + r.ValueOffset, r.ValueLength);
                    }
                    else
                    {
                        var n = (NTFSNonResidentTransport)t;
                        // A non-resident list is read through its extents and cut off at DataSize.
                        yield return new NTFSAttrListAttr(new ClusterLinearizer(new MappedClusterSpace(__Space, n.Extents), n.DataSize), 0, (uint)n.DataSize);
                    }
                }
        }

        /// <summary>
        /// The records the attribute lists name.
        /// </summary>
        public IEnumerable<ulong> MFTRefs
        {
            get
            {
                var refs = new List<ulong>();
                foreach (NTFSAttrListAttr list in EnumAttrLists())
                    foreach (NTFSAttrListEntry e in list)
                        if (!refs.Contains(e.MFTReference))
                            refs.Add(e.MFTReference);
                return refs;
            }
        }

        /// <summary>
        /// The data stream of that name ("" for the unnamed one), or null.
        /// </summary>
        public NTFSDataStreamDescriptor DataDescriptorForName(string Name)
        {
            // Null is treated as the unnamed stream.
            Name = Name ?? "";
            var parts = new List<NTFSNonResidentTransport>();
            foreach (NTFSFileEntry entry in __Entries.Values)
                foreach (NTFSTransport t in entry.Attributes)
                {
                    if (t.Type != ATTR_TYPES.AT_DATA || t.Name != Name)
                        continue;
                    if (t is NTFSResidentTransport)
                    {
                        var r = (NTFSResidentTransport)t;
                        // A resident match is returned at once, and non-resident pieces already
                        // gathered are dropped.
                        return new NTFSSmallDataStreamDescriptor(Name, new Segment(r.Segment, r.Offset + r.ValueOffset, r.ValueLength), false);
                    }
                    parts.Add((NTFSNonResidentTransport)t);
                }
            if (parts.Count == 0)
                return null;

            // Pieces come in dictionary order, not file order. Sorting by LowestVCN lets
            // ExtendWithTransport receive, for example, VCNs 0-99 before 100-199.
            parts.Sort((a, b) => a.LowestVCN.CompareTo(b.LowestVCN));
            var result = new NTFSBigDataStreamDescriptor(Name);
            foreach (NTFSNonResidentTransport t in parts)
            {
                // One piece flagged as compressed marks the whole stream as compressed.
                if (t.IsCompressed)
                    result.MarkAsCompressed(t.CompressionUnit);
                result.ExtendWithTransport(t);
            }
            return result;
        }

        private List<string> StreamNames()
        {
            var names = new List<string>();
            foreach (NTFSFileEntry entry in __Entries.Values)
                foreach (NTFSTransport t in entry.Attributes)
                    if (t.Type == ATTR_TYPES.AT_DATA && !names.Contains(t.Name))
                        names.Add(t.Name);
            // Ordinal sorting puts the empty name first, which is why EnumDataStreams yields the
            // unnamed stream before the named ones.
            names.Sort(StringComparer.Ordinal);
            return names;
        }

        /// <summary>
        /// The space of a data stream descriptor.
        /// </summary>
        protected ILinearSpace StreamSpace(NTFSDataStreamDescriptor Descriptor, IClusterSpace Space)
        {
            if (Descriptor is NTFSSmallDataStreamDescriptor)
                return ((NTFSSmallDataStreamDescriptor)Descriptor).Segment;

            var big = (NTFSBigDataStreamDescriptor)Descriptor;
            // The linearizer cuts the cluster space at the descriptor's byte size, so the last
            // cluster's slack is not part of the stream.
            IClusterSpace clusters = big.IsCompressed
                ? new NTFSCompressedSpace(Space, big.ExtentList, big.CompressionUnit)
                : new MappedClusterSpace(Space, big.ExtentList);
            return new ClusterLinearizer(clusters, big.Size);
        }

        #region IFSFile Members

        public object Descriptor
        {
            // Needs at least one record added first.
            get { return __BaseEntry.MFTRef; }
        }

        /// <summary>
        /// The unnamed data stream first, then the named ones.
        /// </summary>
        public IEnumerable<ILinearSpace> EnumDataStreams(IClusterSpace Space)
        {
            foreach (string name in StreamNames())
                yield return StreamSpace(DataDescriptorForName(name), __Space);
        }

        public IEnumerable<IFileNameInfo> EnumFileNames()
        {
            foreach (NTFSFileEntry entry in __Entries.Values)
                foreach (NTFSFileNameAttr name in entry.EnumFileNames())
                    yield return name;
        }

        /// <summary>
        /// The clusters of the unnamed data stream.
        /// </summary>
        public ExtentList GetUsedSectors(FSFileAbortHelper AbortHelper)
        {
            var result = new ExtentList();
            var data = DataDescriptorForName("") as NTFSBigDataStreamDescriptor;
            // An abort is checked only once, before the walk starts, and then yields an empty
            // list.
            if (data == null || AbortHelper.IsAborted)
                return result;
            ExtentList map = data.ExtentList;
            for (int i = 0; i < map.Count; i++)
                if (map[i].Tag != Extent.SPARSE)
                    result.AddMapping(map[i].VCN, map[i].Tag, map[i].Length);
            return result;
        }

        #endregion
    }
}
