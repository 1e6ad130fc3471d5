/*
 * Collects named partition-type identifiers as static read-only Guid fields, grouped by the
 * one-letter prefixes in their names. The class has no instance state: each value is parsed from
 * its string once, during type initialization, and is read through the class name. The fields are
 * readonly rather than const, so they cannot serve as switch case labels and must be matched with
 * == or Equals. Two pairs of fields hold identical values, so a Guid that matches one field of a
 * pair also matches the other.
 */
using System;

namespace NetFSTools.GPT
{
    public class GPTTypes
    {
        /// <summary>
        /// The constructor does nothing, and an instance has no members beyond those of object, so
        /// callers use the static fields directly.
        /// </summary>
        public GPTTypes()
        {
        }


        /// <summary>
        /// An all-zero value, equal to Guid.Empty, so a default-initialized Guid compares equal to
        /// this field.
        /// </summary>
        public static readonly Guid UNUSED_ENTRY =				new Guid("00000000-0000-0000-0000-000000000000");
        public static readonly Guid MBR_PARTITION_SCHEME =		new Guid("024DEE41-33E7-11D3-9D69-0008C781F39F");
        public static readonly Guid EFI_SYSTEM_PARTITION =		new Guid("C12A7328-F81F-11D2-BA4B-00A0C93EC93B");
        public static readonly Guid BIOS_BOOT_PARTITION =		new Guid("21686148-6449-6E6F-744E-656564454649");
        public static readonly Guid W_MICROSOFT_RESERVED_PARTITION =	new Guid("E3C9E316-0B5C-4DB8-817D-F92DF00215AE");
        /// <summary>
        /// Holds the same value as L_DATA_PARTITION, so a lookup that checks both in turn reports
        /// whichever it checks first.
        /// </summary>
        public static readonly Guid W_BASIC_DATA_PARTITION =	new Guid("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7");
        public static readonly Guid W_LOGICAL_DISK_MANAGER_METADATA_PARTITION =	new Guid("5808C8AA-7E8F-42E0-85D2-E1E90434CFB3");
        public static readonly Guid W_LOGICAL_DISK_MANAGER_DATA_PARTITION =	new Guid("AF9B60A0-1431-4F62-BC68-3311714A69AD");
        public static readonly Guid W_WINDOWS_RECOVERY_ENVIRONMENT =	new Guid("DE94BBA4-06D1-4D40-A16A-BFD50179D6AC");
        /// <summary>
        /// Guid parsing ignores letter case, so the lowercase hex digits here give the same value
        /// as their uppercase forms.
        /// </summary>
        public static readonly Guid W_GPFS_PARTITION =		new Guid("37AFFC90-EF7D-4e96-91C3-2D7AE055B174");
        public static readonly Guid H_DATA_PATITION =			new Guid("75894C1E-3AEB-11D3-B7C1-7B03A0000000");
        public static readonly Guid H_SERVICE_PARTITION =		new Guid("E2A1E728-32E3-11D6-A682-7B03A0000000");
        public static readonly Guid L_DATA_PARTITION =			new Guid("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7");
        public static readonly Guid L_RAID_PARTITION =			new Guid("A19D880F-05FC-4D3B-A006-743F0F84911E");
        public static readonly Guid L_SWAP_PARTITION =			new Guid("0657FD6D-A4AB-43C4-84E5-0933C84B4F4F");
        public static readonly Guid L_LVM_PARTITION =			new Guid("E6D6D379-F507-44C2-A23C-238F2A3DF928");
        public static readonly Guid L_RESERVER =				new Guid("8DA63339-0007-60C0-C436-083AC8230908");
        public static readonly Guid F_BOOT_PARTITION =		new Guid("83BD6B9D-7F41-11DC-BE0B-001560B84F0F");
        public static readonly Guid F_DATA_PARTITION =		new Guid("516E7CB4-6ECF-11D6-8FF8-00022D09712B");
        public static readonly Guid F_SWAP_PARTITION =		new Guid("516E7CB5-6ECF-11D6-8FF8-00022D09712B");
        public static readonly Guid F_UFS_PARTITION =			new Guid("516E7CB6-6ECF-11D6-8FF8-00022D09712B");
        public static readonly Guid F_VINUM_VOLUME_MANAGER_PARTITION =	new Guid("516E7CB8-6ECF-11D6-8FF8-00022D09712B");
        public static readonly Guid F_ZFS_PARTITION =			new Guid("516E7CBA-6ECF-11D6-8FF8-00022D09712B");
        public static readonly Guid M_HFS_PARTITION =			new Guid("48465300-0000-11AA-AA11-00306543ECAC");
        public static readonly Guid M_UFS_PARTITION =			new Guid("55465300-0000-11AA-AA11-00306543ECAC");
        /// <summary>
        /// Holds the same value as S_USR_PARTITION, so comparisons cannot tell the two apart.
        /// </summary>
        public static readonly Guid M_ZFS_PARTITION =			new Guid("6A898CC3-1DD2-11B2-99A6-080020736631");
        public static readonly Guid M_RAID_PARTITION =		new Guid("52414944-0000-11AA-AA11-00306543ECAC");
        public static readonly Guid M_OFFLINE_RAID_PARTITION =	new Guid("52414944-5F4F-11AA-AA11-00306543ECAC");
        public static readonly Guid M_BOOT_PARTITION =		new Guid("426F6F74-0000-11AA-AA11-00306543ECAC");
        public static readonly Guid M_LABEL =					new Guid("4C616265-6C00-11AA-AA11-00306543ECAC");
        public static readonly Guid M_TV_RECOVERY_PARTITION =	new Guid("5265636F-7665-11AA-AA11-00306543ECAC");
        /// <summary>
        /// The mixed-case digits parse to the same value as an all-uppercase spelling.
        /// </summary>
        public static readonly Guid M_JOURNAL_PARTITION =		new Guid("429058eb-4453-2020-342e-340002012000");
        public static readonly Guid S_BOOT_PARTITION =		new Guid("6A82CB45-1DD2-11B2-99A6-080020736631");
        public static readonly Guid S_ROOT_PARTITION =		new Guid("6A85CF4D-1DD2-11B2-99A6-080020736631");
        public static readonly Guid S_SWAP_PARTITION =		new Guid("6A87C46F-1DD2-11B2-99A6-080020736631");
        public static readonly Guid S_BACKUP_PARTITION =		new Guid("6A8B642B-1DD2-11B2-99A6-080020736631");
        public static readonly Guid S_USR_PARTITION =			new Guid("6A898CC3-1DD2-11B2-99A6-080020736631");
        public static readonly Guid S_VAR_PARTITION =			new Guid("6A8EF2E9-1DD2-11B2-99A6-080020736631");
        public static readonly Guid S_HOME_PARTITION =		new Guid("6A90BA39-1DD2-11B2-99A6-080020736631");
        public static readonly Guid S_ALTERNATE_SECTOR =		new Guid("6A9283A5-1DD2-11B2-99A6-080020736631");
        /// <summary>
        /// The five S_RESERVER_PARTITION fields differ only in their first group, and each is a
        /// distinct value.
        /// </summary>
        public static readonly Guid S_RESERVER_PARTITION_1 =	new Guid("6A945A3B-1DD2-11B2-99A6-080020736631");
        public static readonly Guid S_RESERVER_PARTITION_2 =	new Guid("6A9630D1-1DD2-11B2-99A6-080020736631");
        public static readonly Guid S_RESERVER_PARTITION_3 =	new Guid("6A980767-1DD2-11B2-99A6-080020736631");
        public static readonly Guid S_RESERVER_PARTITION_4 =	new Guid("6A96237F-1DD2-11B2-99A6-080020736631");
        public static readonly Guid S_RESERVER_PARTITION_5 =	new Guid("6A8D2AC7-1DD2-11B2-99A6-080020736631");
        public static readonly Guid N_SWAP_PARTITION =		new Guid("49F48D32-B10E-11DC-B99B-0019D1879648");
        public static readonly Guid N_FFS_PARTITION =			new Guid("49F48D5A-B10E-11DC-B99B-0019D1879648");
        public static readonly Guid N_LFS_PARTITION =			new Guid("49F48D82-B10E-11DC-B99B-0019D1879648");
        public static readonly Guid N_RAID_PARTITION =		new Guid("49F48DAA-B10E-11DC-B99B-0019D1879648");
        public static readonly Guid N_CONCATENATED_PARTITION=	new Guid("2DB519C4-B10F-11DC-B99B-0019D1879648");
        public static readonly Guid N_ENCRYPTED_PARTITION =	new Guid("2DB519EC-B10F-11DC-B99B-0019D1879648");
    }
}
