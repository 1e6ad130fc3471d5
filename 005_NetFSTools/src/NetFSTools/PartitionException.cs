/*
 * Exception for partition parsing errors, labelled as an invalid MBR sector.
 */
using System;

namespace NetFSTools

{
    public class PartitionException : Exception
    {
        public PartitionException(String Message) : base("Invalid MBR sector: " + Message){}
    }
}
