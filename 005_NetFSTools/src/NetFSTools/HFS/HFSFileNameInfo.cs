/*
 * Adapts an HFS catalog record to the generic file-name and attribute interfaces. At construction
 * it copies the record's name, descriptor, ID, size, extent list and link and directory flags, and
 * converts its three timestamps. ParentDirectoryDescriptor is not supported, and Attributes
 * reports only SymbolicLink or Archive.
 */
using System;
using NetFSTools.HFS.DataStructures;

namespace NetFSTools.HFS
{
    public class HFSFileNameInfo : IFileNameInfo, IFileAttributes
    {
        private object __Descriptor;
        private DateTime __AccessTime;
        private DateTime __CreateTime;
        private DateTime __ModifyTime;
        private String __FileName;
        private bool __IsDirectory;
        private uint __ID;
        private ExtentList __DataStream;
        private UInt64 __FileSize;
        private bool __IsLink;



        public HFSFileNameInfo(HFSCatalogRecord record)
        {
            if (record == null)
            {
                throw new ArgumentNullException("HFSFileNameInfo c-tor. HFSCatalogRecord is null.");
            }

            // Record times are seconds since 1 January 1904, so 86400 becomes 2 January 1904. The
            // resulting DateTime has unspecified kind.
            this.__AccessTime = new DateTime(1904, 1, 1).AddSeconds(record.AccessTime);
            this.__CreateTime = new DateTime(1904, 1, 1).AddSeconds(record.CreateTime);
            this.__ModifyTime = new DateTime(1904, 1, 1).AddSeconds(record.ModifyTime);
            this.__FileName = record.Name;
            this.__Descriptor = record.Descriptor;
            this.__IsDirectory = record.IsDirectory;
            this.__ID = record.ID;
            this.__DataStream = record.DataStream;
            this.__FileSize = record.Size;
            this.__IsLink = record.IsLink;
        }

        #region properties
        public UInt64 FileSize
        {
            get 
            { 
                return __FileSize; 
            }
        }
        public ExtentList DataStream
        {
            get 
            { 
                return __DataStream; 
            }
        }
        public uint ID
        {
            get 
            { 
                return __ID; 
            }
        }
        #endregion

        #region IFileNameInfo implementation
        public object ParentDirectoryDescriptor
        {
            // Throws NotSupportedException for every record, so callers cannot use this member on
            // HFS items.
            get { throw new NotSupportedException(); }
        }

        public object Descriptor
        {
            get { return __Descriptor; }
        }
        #endregion

        #region IFileAttributes implementation
        public DateTime AccessTime
        {
            get { return __AccessTime; }
        }

        /// <summary>
        /// Links report SymbolicLink; every other record, directories included, reports Archive.
        /// </summary>
        public FileAttributes Attributes
        {
            get 
            {
                if(__IsLink)
                {
                    return FileAttributes.SymbolicLink;
                }
                return FileAttributes.Archive; 
            }
        }

        public DateTime CreateTime
        {
            get { return __CreateTime; }
        }

        public string FileName
        {
            get { return __FileName; }
        }

        public bool IsAlias
        {
            // Always false: no HFS record is reported as an alias.
            get { return false; }
        }

        public bool IsDirectory
        {
            get { return __IsDirectory; }
        }

        public DateTime ModifyTime
        {
            get { return __ModifyTime; }
        }
        #endregion
    }
}
