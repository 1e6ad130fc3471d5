/*
 * Builds read-only catalog entries for HFS and HFS Plus folders and files from native record
 * structs passed in as Object, reading their fields by name through reflection. ParseFolder gives
 * a directory entry with an empty extent list and size zero. The two-argument ParseFile gives a
 * file entry with size and link flag but a null DataStream. The four-argument ParseFile also
 * builds the data fork's extent list, pulling further extents from the extents overflow tree when
 * the extents held in the record cover less than the logical size. The type of the record's
 * dataFork field decides which layout is read.
 */
using System;
using System.Linq;
using NetFSTools.HFS.Utils;
using OSServices;
namespace NetFSTools.HFS.DataStructures
{
    public class HFSCatalogRecord
    {
        /// <summary>
        /// Kept as the caller's native descriptor object and not parsed further; only its nodeName
        /// field is read here.
        /// </summary>
        private Object __Descriptor;
        private bool __IsDirectory;
        private UInt32 __AccessTime;
        private UInt32 __CreateTime;
        private UInt32 __ModifyTime;
        private String __Name;
        private UInt32 __ID;
        private ExtentList __DataStream;
        private UInt64 __Size;
        private bool __IsLink;

        /// <summary>
        /// File constructor; dataStream is null when it is called from the two-argument ParseFile.
        /// </summary>
        private HFSCatalogRecord(Object descriptor, UInt32 accessTime, UInt32 createTime, UInt32 modifyTime, String name, UInt32 id, ExtentList dataStream, UInt64 size, bool isLink)
        {
            __Descriptor = descriptor;
            __IsDirectory = false;
            __AccessTime = accessTime;
            __CreateTime = createTime;
            __ModifyTime = modifyTime;
            __Name = name;
            __ID = id;
            __DataStream = dataStream;
            __Size = size;
            __IsLink = isLink;
        } //c-tor
        /// <summary>
        /// Folder constructor; __IsLink is left at its default of false.
        /// </summary>
        private HFSCatalogRecord(Object descriptor, UInt32 accessTime, UInt32 createTime, UInt32 modifyTime, String name, UInt32 id)
        {
            __Descriptor = descriptor;
            __IsDirectory = true;
            __AccessTime = accessTime;
            __CreateTime = createTime;
            __ModifyTime = modifyTime;
            __Name = name;
            __ID = id;
            __DataStream = new ExtentList();
            __Size = 0;
        } //c-tor
        public static HFSCatalogRecord ParseFolder(Object record, Object descriptor)
        {
            if (record == null) throw new ArgumentNullException("HFSCatalogRecord.ParseFolder method. Record is null.");
            if (descriptor == null) throw new ArgumentNullException("HFSCatalogRecord.ParseFolder method. Descriptor is null.");

            // GetField returns null for a field name the struct lacks, and the GetValue call on it
            // then throws, so these names must match the native struct fields exactly.
            UInt32 accessTime = Convert.ToUInt32(record.GetType().GetField("accessDate").GetValue(record));
            UInt32 createTime= Convert.ToUInt32(record.GetType().GetField("createDate").GetValue(record));
            UInt32 modifyTime = Convert.ToUInt32(record.GetType().GetField("contentModDate").GetValue(record));
            // Name holds the result of TrimIllegalCharacters.Trim, not the raw nodeName string.
            String name = TrimIllegalCharacters.Trim(descriptor.GetType().GetField("nodeName").GetValue(descriptor).ToString());
            UInt32 id = Convert.ToUInt32(record.GetType().GetField("ID").GetValue(record));

            return new HFSCatalogRecord(descriptor, accessTime, createTime, modifyTime, name, id);
        } //ParseFolder method
        public static HFSCatalogRecord ParseFile(Object record, Object descriptor)
        {
            if (record == null) throw new ArgumentNullException("HFSCatalogRecord.ParseFile method. Record is null.");
            if (descriptor == null) throw new ArgumentNullException("HFSCatalogRecord.ParseFile method. Descriptor is null.");

            UInt32 accessTime = Convert.ToUInt32(record.GetType().GetField("accessDate").GetValue(record));
            UInt32 createTime = Convert.ToUInt32(record.GetType().GetField("createDate").GetValue(record));
            UInt32 modifyTime = Convert.ToUInt32(record.GetType().GetField("contentModDate").GetValue(record));
            String name = TrimIllegalCharacters.Trim(descriptor.GetType().GetField("nodeName").GetValue(descriptor).ToString());
            UInt32 id = Convert.ToUInt32(record.GetType().GetField("ID").GetValue(record));
            bool isLink = false;
            UInt64 size = 0;
            // An HFSPlusForkData dataFork marks an HFS Plus record; otherwise the record is read
            // as classic HFS, whose size sits in dataForkLogicalEOF.
            if (record.GetType().GetField("dataFork").FieldType == typeof(Native.HFSPlusForkData))
            {
                // The BSD mode is masked with 0xA000, the symbolic link file type; a regular file
                // with mode 0x81A4 gives 0x8000, so it is not a link.
                isLink = (((Native.HFSPlusBSDInfo)record.GetType().GetField("permissions").GetValue(record)).fileMode & 0xA000) == 0xA000;
                Native.HFSPlusForkData currentFork = (Native.HFSPlusForkData)record.GetType().GetField("dataFork").GetValue(record);
                size = currentFork.logicalSize;
                return new HFSCatalogRecord(descriptor, accessTime, createTime, modifyTime, name, id, null, size, isLink);
            }
            else
            {
                size = Convert.ToUInt64(record.GetType().GetField("dataForkLogicalEOF").GetValue(record));
                return new HFSCatalogRecord(descriptor, accessTime, createTime, modifyTime, name, id, null, size, isLink);
            }
        } //ParseFile method
        /// <summary>
        /// Same fields as the two-argument form, plus the data fork's block mapping; blockSize
        /// converts block counts to bytes for the size check.
        /// </summary>
        public static HFSCatalogRecord ParseFile(Object record, Object descriptor, UInt32 blockSize, HFSExtentOverflowBTree extentsOverflow)
        {
            if (record == null) throw new ArgumentNullException("HFSCatalogRecord.ParseFile method. Record is null.");
            if (descriptor == null) throw new ArgumentNullException("HFSCatalogRecord.ParseFile method. Descriptor is null.");
            if (extentsOverflow == null) throw new ArgumentNullException("HFSCatalogRecord.ParseFile method. HFSExtentOverflowBTree is null.");
            
            UInt32 accessTime = Convert.ToUInt32(record.GetType().GetField("accessDate").GetValue(record));
            UInt32 createTime = Convert.ToUInt32(record.GetType().GetField("createDate").GetValue(record));
            UInt32 modifyTime = Convert.ToUInt32(record.GetType().GetField("contentModDate").GetValue(record));
            String name = TrimIllegalCharacters.Trim(descriptor.GetType().GetField("nodeName").GetValue(descriptor).ToString());
            UInt32 id = Convert.ToUInt32(record.GetType().GetField("ID").GetValue(record));
            bool isLink = false;
            ExtentList additionalDataStream;
            UInt64 size = 0;
            if (record.GetType().GetField("dataFork").FieldType == typeof(Native.HFSPlusForkData))
            {
                isLink = (((Native.HFSPlusBSDInfo)record.GetType().GetField("permissions").GetValue(record)).fileMode & 0xA000) == 0xA000;
                Native.HFSPlusForkData currentFork = (Native.HFSPlusForkData)record.GetType().GetField("dataFork").GetValue(record);
                size = currentFork.logicalSize;

                additionalDataStream = new ExtentList();
                // A descriptor with both startBlock and blockCount zero ends the used part of the
                // fixed extent array.
                foreach (Native.HFSPlusExtentDescriptor iterator in currentFork.extents)
                {
                    if (iterator.blockCount == 0 && iterator.startBlock == 0) break;
                    // The first extent starts at virtual block 0 and each later one at HighestVCN
                    // + 1, so two extents of 10 and 5 blocks map blocks 0–9 and 10–14.
                    additionalDataStream.AddMapping((additionalDataStream.Count == 0) ? 0 : additionalDataStream.HighestVCN + 1, iterator.startBlock, iterator.blockCount);
                } //foreach

                // The inline extents cover MappingLength * blockSize bytes; for example 100 blocks
                // of 4096 bytes give 409600, less than a size of 500000, so more extents must lie
                // in the overflow tree.
                if ((additionalDataStream.MappingLength * blockSize) < size) //add extents from extents overflow tree
                {
                    // The overflow lookup is keyed by the catalog ID, and its list starts at the
                    // block number stored in the first overflow key, which follows on from the
                    // inline extents.
                    additionalDataStream.Extend(extentsOverflow.GetAdditionalDataStream(id));
                } //if

                return new HFSCatalogRecord(descriptor, accessTime, createTime, modifyTime, name, id, additionalDataStream, size, isLink);
            }
            else
            {
                // Classic HFS keeps the data fork's extents directly as an HFSExtentRecord in the
                // catalog record.
                Native.HFSExtentRecord currentExtent = (Native.HFSExtentRecord)record.GetType().GetField("dataFork").GetValue(record);
                size = Convert.ToUInt64(record.GetType().GetField("dataForkLogicalEOF").GetValue(record));

                additionalDataStream = new ExtentList();
                foreach (Native.HFSExtentDescriptor iterator in currentExtent.extents)
                {
                    if (iterator.blockCount == 0 && iterator.startBlock == 0) break;
                    additionalDataStream.AddMapping((additionalDataStream.Count == 0) ? 0 : additionalDataStream.HighestVCN + 1, iterator.startBlock, iterator.blockCount);
                } //foreach

                if ((additionalDataStream.MappingLength * blockSize) < size) //add extents from extents overflow tree
                {
                    additionalDataStream.Extend(extentsOverflow.GetAdditionalDataStream(id));
                } //if

                return new HFSCatalogRecord(descriptor, accessTime, createTime, modifyTime, name, id, additionalDataStream, size, isLink);
            }
            
        } //ParseFile method

        public object Descriptor { get { return __Descriptor; } }
        public bool IsDirectory { get { return __IsDirectory; } }
        public UInt32 AccessTime { get { return __AccessTime; } }
        public UInt32 CreateTime { get { return __CreateTime; } }
        public UInt32 ModifyTime { get { return __ModifyTime; } }
        public String Name { get { return __Name; } }
        public UInt32 ID { get { return __ID; } }
        public ExtentList DataStream { get { return __DataStream; } }
        public UInt64 Size { get { return __Size; } }
        public bool IsLink { get { return __IsLink; } }
    } //class
}
