using System;
using System.Collections.Generic;

using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

using System.IO;

namespace NetFSTools
{
    /// <summary>
    /// Хранит всё состояние сканера файловых структур.
    /// </summary>
    public class FSScannerContext
    {
        /// <summary>
        /// Snapshot written by Save and read by the loading constructor. BinaryFormatter stores
        /// fields by name, so renaming or retyping a field stops earlier saved states from loading.
        /// Both methods must set every field.
        /// </summary>
        [Serializable]
        internal struct ScannerContextData
        {
            public Dictionary<EStructureClass, PooledStorage<FSStructure>> StructuresByClass;

            /// <summary>
            /// Every map here is keyed by an index into Validators, so the validator list must keep
            /// its order for as long as such indices are held or saved.
            /// </summary>
            public Dictionary<int, PooledStorage<uint>> FileSignatureSectors;
            public Dictionary<int, PooledStorage<uint>> FilePlacementSectors;

            public Dictionary<int, PooledStorage<uint>> DirectoryPlacementSectors;
            public Dictionary<int, PooledStorage<FSDirectorySignatureInfo>> DirectorySignatures;

            public List<FSStructureValidator> Validators;

            public uint SectorSize;

            public PooledStorage<PartitionInfo> Partitions;
        }

        /// <summary>
        /// Пространство анализируемых данных.
        /// </summary>
        private Common.ILinearSpace __Space;
        /// <summary>
        /// Размер сектора анализируемых данных.
        /// </summary>
        private uint __SectorSize;

        /// <summary>
        /// Список валидаторов файловых структур, принципиально являющихся отдельными зарегистрированными файловыми системами.
        /// </summary>
        private List<FSStructureValidator> __Validators = new List<FSStructureValidator>();

        private PooledStorage<PartitionInfo> __Partitions = new PooledStorage<PartitionInfo>(32);

        /// <summary>
        /// Все места размещения сигнатур файлов, отсортированные в карте по индексу валидатора.
        /// </summary>
        private Dictionary<int, PooledStorage<uint>> __FileSignatureSectors = new Dictionary<int, PooledStorage<uint>>();
        /// <summary>
        /// Все места размещения файлов, отсортированные в карте по индексу валидатора.
        /// </summary>
        private Dictionary<int, PooledStorage<uint>> __FilePlacementSectors = new Dictionary<int, PooledStorage<uint>>();

        /// <summary>
        /// Все места размещения директорий, отсортированные в карте по индексу валидатора.
        /// </summary>
        private Dictionary<int, PooledStorage<uint>> __DirectoryPlacementSectors = new Dictionary<int, PooledStorage<uint>>();
        /// <summary>
        /// Все директории, отсортированные в карте по индексу валидатора.
        /// </summary>
        private Dictionary<int, PooledStorage<FSDirectorySignatureInfo>> __DirectorySignatures = new Dictionary<int, PooledStorage<FSDirectorySignatureInfo>>();

        /// <summary>
        /// Размещения файловых структур по классу.
        /// </summary>
        private Dictionary<EStructureClass, PooledStorage<FSStructure>> __StructuresByClass = new Dictionary<EStructureClass, PooledStorage<FSStructure>>();

        /// <summary>
        /// Создает новый пустой контекст сканируемого пространства.
        /// </summary>
        /// <param name="Space">Пространство сканируемых данных.</param>
        /// <param name="SectorSize">Размер сектора сканируемых данных.</param>
        public FSScannerContext(Common.ILinearSpace Space, uint SectorSize)
        {
            __Space = Space;
            __SectorSize = SectorSize;
        }


        /// <summary>
        /// Загружает сохраненное состояние из формата, созданного в <see cref="Save"/>.
        /// </summary>
        /// <param name="LoadFrom">Поток, из которого следует загрузить сохраненное состояние сканирования.</param>
        /// <param name="Space">Пространство информации, к которму соотносится состояние сканирования.</param>
        public FSScannerContext(Stream LoadFrom, Common.ILinearSpace Space)
        {
            // The space is not part of the saved state. The caller supplies it, and Validate then
            // reports how well the loaded sectors match it.
            __Space = Space;

            // The binder limits what the stream may instantiate to the scan state's own types. Any
            // other type name makes Deserialize throw SerializationException, and no context is
            // constructed.
            var formatter = new BinaryFormatter { Binder = new ScanStateBinder() };
            // The cast throws InvalidCastException if the root object in the stream is not a
            // ScannerContextData.
            var deserialized = (ScannerContextData)formatter.Deserialize(LoadFrom);

            __SectorSize = deserialized.SectorSize;
            __StructuresByClass = deserialized.StructuresByClass;
            __FileSignatureSectors = deserialized.FileSignatureSectors;
            __FilePlacementSectors = deserialized.FilePlacementSectors;
            __DirectoryPlacementSectors = deserialized.DirectoryPlacementSectors;
            __DirectorySignatures = deserialized.DirectorySignatures;
            __Validators = deserialized.Validators;

            __Partitions = deserialized.Partitions;
        }

        /// <summary>
        /// Сохраняет состояние сканирования в поток.
        /// </summary>
        /// <param name="SaveTo">Поток, в котоый следует сохранить состояние сканирования.</param>
        public void Save(Stream SaveTo)
        {   
            // A binder is consulted only while reading, so writing needs none.
            var formatter = new BinaryFormatter();

            // The collections are stored by reference, so the stream reflects their contents at
            // the moment Serialize runs.
            ScannerContextData scanData = new ScannerContextData();
            scanData.StructuresByClass = __StructuresByClass;
            scanData.SectorSize = __SectorSize;
            scanData.FileSignatureSectors = __FileSignatureSectors;
            scanData.FilePlacementSectors = __FilePlacementSectors;
            scanData.DirectorySignatures = __DirectorySignatures;
            scanData.DirectoryPlacementSectors = __DirectoryPlacementSectors;
            scanData.Validators = __Validators;
            scanData.Partitions = __Partitions;

            formatter.Serialize(SaveTo, scanData);
        }

        /// <summary>
        /// Пространство сканируемых данных.
        /// </summary>
        public Common.ILinearSpace Space { get { return (__Space); } }

        /// <summary>
        /// Перечисляет размещения директорий для указанного типа валидатора.
        /// </summary>
        /// <param name="ValidatorType">Тип валидатора директорий, монт размещений которых требовался.</param>
        /// <returns>Все места размещения директорий для указанного типа валидатора.</returns>
        public IEnumerable<uint> EnumDirectoryPlacements(Type ValidatorType)
        {
            // This runs lazily: nothing is read until the caller enumerates. Adding a placement
            // for a validator index not yet in the map during enumeration makes the key enumerator
            // throw.
            foreach (int DVI in __DirectoryPlacementSectors.Keys)
            {
                // The types must match exactly, so a validator that subclasses ValidatorType is
                // skipped. An index beyond Validators throws ArgumentOutOfRangeException.
                if (__Validators[DVI].GetType() != ValidatorType)
                    continue;

                PooledStorage<uint> Sectors = __DirectoryPlacementSectors[DVI];
                for (int i = 0; i < Sectors.Count; i++)
                    yield return (Sectors[i]);
            }
        }


        /// <summary>
        /// Перечисляет все директории для указанного типа валидатора.
        /// </summary>
        /// <param name="ValidatorType">Тип валидатора директорий, директории которых требовались.</param>
        /// <returns>Директории для указанного типа валидатора.</returns>
        public IEnumerable<FSDirectorySignatureInfo> EnumDirectorySignatures(Type ValidatorType)
        {
            // The same rules apply as in EnumDirectoryPlacements: lazy, exact type match, and the
            // index must exist in Validators.
            foreach (int DVI in __DirectorySignatures.Keys)
            {
                if (__Validators[DVI].GetType() != ValidatorType)
                    continue;

                PooledStorage<FSDirectorySignatureInfo> SignatureInfos = __DirectorySignatures[DVI];
                for (int i = 0; i < SignatureInfos.Count; i++)
                    yield return (SignatureInfos[i]);
            }
        }

        /// <summary>
        /// Размещения файловых структур по классу.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Наиболее эффективный способ доступа к размещениям файловых структур.
        /// </para>
        /// </remarks>
        public Dictionary<EStructureClass, PooledStorage<FSStructure>> StructuresByClass { get { return (__StructuresByClass); } }

        /// <summary>
        /// Размер сектора сканируемых данных.
        /// </summary>
        public uint SectorSize { get { return (__SectorSize); } }

        /// <summary>
        /// Перечисляет все структуры для указанного класса.
        /// </summary>
        /// <param name="StructureClass">Класс структур, требующихся для перечисления.</param>
        /// <returns>Все структуры для указанного класса.</returns>
        public IEnumerable<FSStructure> EnumStructures(EStructureClass StructureClass)
        {
            PooledStorage<FSStructure> Structures;
            // An unknown class yields an empty sequence instead of throwing.
            if (__StructuresByClass.TryGetValue(StructureClass, out Structures))
            {
                foreach (FSStructure s in Structures.EnumItems())
                    yield return (s);
            }
        }

        /// <summary>
        /// Перечисляет все структуры для указанного типа валидатора и класса.
        /// </summary>
        /// <param name="Class">Класс структур, требующихся для перечисления.</param>
        /// <param name="ValidatorType">Тип валидатора структур, требующихся для перечисления.</param>
        /// <returns>Все структуры для указанного класса и типа валидатора.</returns>
        public IEnumerable<FSStructure> EnumStructures(EStructureClass Class, Type ValidatorType)
        {
            foreach (FSStructure s in EnumStructures(Class))
            {
                // Each structure's validator is resolved through this context, and the type is
                // compared exactly.
                Type T = s.GetValidator(this).GetType();
                if (T == ValidatorType)
                    yield return (s);
            }
        }

        /// <summary>
        /// Добавляет место размещения сигнатуры файла для указанного типа валидатора.
        /// </summary>
        /// <param name="ValidatorIndex">Индекс валидатора.</param>
        /// <param name="Sector">Место размещения сигнатуры файла.</param>
        public void AddFileSignatureSector(int ValidatorIndex, uint Sector)
        {
            PooledStorage<uint> Sectors = null;
            // Storage for each validator index is created on first use. The index is not checked
            // against Validators here, so a bad index surfaces only when enumerating or
            // validating.
            if (__FileSignatureSectors.TryGetValue(ValidatorIndex, out Sectors) == false)
            {
                Sectors = new PooledStorage<uint>(2000);
                __FileSignatureSectors[ValidatorIndex] = Sectors;
            }

            Sectors.AddItem(Sector);
        }

        public PooledStorage<PartitionInfo> Partitions { get { return __Partitions; } }

        /// <summary>
        /// Все зарегистрированные валидаторы навигационных файловых структур.
        /// </summary>
        public List<FSStructureValidator> Validators { get { return (__Validators); } }

        /// <summary>
        /// Все места размещения сигнатур файлов. Отсортированы в карте по индексу валидатора.
        /// </summary>
        public Dictionary<int, PooledStorage<uint>> FileSignatureSectors { get { return (__FileSignatureSectors); } }
        /// <summary>
        /// Все места размещения файлов. Отсортированы в карте по индексу валидатора.
        /// </summary>
        public Dictionary<int, PooledStorage<uint>> FilePlacementSectors { get { return (__FilePlacementSectors); } }

        /// <summary>
        /// Все места размещения директорий. Отсортированы в карте по индексу валидатора.
        /// </summary>
        public Dictionary<int, PooledStorage<uint>> DirectoryPlacementSectors { get { return (__DirectoryPlacementSectors); } }
        /// <summary>
        /// Все найденные директории. Отсортированы в карте по индексу валидатора.
        /// </summary>
        public Dictionary<int, PooledStorage<FSDirectorySignatureInfo>> DirectorySignatires { get { return (__DirectorySignatures); } }

        /// <summary>
        /// Добавляет место размещения файла для указанного типа валидатора.
        /// </summary>
        /// <param name="ValidatorIndex">Индекс валидатора файла.</param>
        /// <param name="Sector">Место размещения файла.</param>
        public void AddFilePlacement(int ValidatorIndex, uint Sector)
        {
            PooledStorage<uint> Sectors = null;
            if (__FilePlacementSectors.TryGetValue(ValidatorIndex, out Sectors) == false)
            {
                Sectors = new PooledStorage<uint>(2000);
                __FilePlacementSectors[ValidatorIndex] = Sectors;
            }

            Sectors.AddItem(Sector);
        }

        /// <summary>
        /// Добавляет информацию о размещении партиции.
        /// </summary>
        /// <param name="PI">Размещение партиции.</param>
        public void AddPartitionInfo(PartitionInfo PI)
        {
            __Partitions.AddItem(PI);
        }

        /// <summary>
        /// Добавляет место размещения директории для указанного типа валидатора.
        /// </summary>
        /// <param name="ValidatorIndex">Индекс валидатора директории.</param>
        /// <param name="Sector">Место размещения директории.</param>
        public void AddDirectoryPlacement(int ValidatorIndex, uint Sector)
        {
            PooledStorage<uint> Sectors = null;
            if (__DirectoryPlacementSectors.TryGetValue(ValidatorIndex, out Sectors) == false)
            {
                Sectors = new PooledStorage<uint>(1000);
                __DirectoryPlacementSectors[ValidatorIndex] = Sectors;
            }

            Sectors.AddItem(Sector);
        }

        /// <summary>
        /// Добавляет размещение директории для указанного типа валидатора.
        /// </summary>
        /// <param name="ValidatorIndex">Индекс валидатора директории.</param>
        /// <param name="Sector">Размещение директории.</param>
        /// <param name="Tag">Тег директории.</param>
        public void AddDirectorySignature(int ValidatorIndex, uint Sector, uint Tag)
        {
            PooledStorage<FSDirectorySignatureInfo> Sectors = null;
            if (__DirectorySignatures.TryGetValue(ValidatorIndex, out Sectors) == false)
            {
                Sectors = new PooledStorage<FSDirectorySignatureInfo>(1000);
                __DirectorySignatures[ValidatorIndex] = Sectors;
            }

            // A struct local must have every field assigned before it is passed by value. If
            // FSDirectorySignatureInfo gains a field, it must be set here as well.
            FSDirectorySignatureInfo SignatureInfo;
            SignatureInfo.Sector = Sector;
            SignatureInfo.Tag = Tag;
            Sectors.AddItem(SignatureInfo);
        }

        /// <summary>
        /// Добавляет валидатор навигационных файловых структур.
        /// </summary>
        /// <param name="Validator">Валидатор навигационных файловых структур.</param>
        public void AddStructureValidator(FSStructureValidator Validator)
        {
            // Indices used by the Add methods and by FSStructure.ValidatorIndex are positions in
            // this list, so validators must only be appended.
            __Validators.Add(Validator);
        }

        /// <summary>
        /// Добавляет навигационный сектор файловой структуры.
        /// </summary>
        /// <param name="Structure">Навигационный сектор файловой структуры.</param>
        /// <param name="Granularity">Гранулярность навигационных секторов.</param>
        public void AddStructure(FSStructure Structure, ulong Granularity)
        {
            PooledStorage<FSStructure> PL;
            // The bucket is chosen by the Class of the structure's validator, so that validator
            // must be resolvable by this context when the structure is added.
            if (__StructuresByClass.TryGetValue(Structure.GetValidator(this).Class, out PL) == true)
            {
                PL.AddItem(Structure);
                return;
            }

            __StructuresByClass[Structure.GetValidator(this).Class] = PL = new PooledStorage<FSStructure>(10000);
            PL.AddItem(Structure);
        }


        /// <summary>
        /// Вычисляет вероятность того, что указанный контекст является результратом сканирования именно указанного пространства данных.
        /// </summary>
        /// <returns>Вероятность того, что указанный контекст является результратом сканирования именно указанного пространства данных.</returns>
        public byte Validate()
        {
            // At most 255 sectors are scored: file signature sectors first, then PartitionFS
            // structures with whatever budget remains. r counts sectors whose validator did not
            // answer Invalid.
            byte r = 0;
            uint ScannedCount = 0;
            uint tag = 0;
            // One sector-sized buffer is reused for every read.
            Common.Segment v = new Common.Segment(__SectorSize);

            foreach (int DVI in FileSignatureSectors.Keys)
            {
                PooledStorage<uint> Sectors = FileSignatureSectors[DVI];
                FSStructureValidator Validator = __Validators[DVI];
                foreach (uint Sector in Sectors.EnumItems())
                {
                    // A failed read or a validator exception still counts the sector as scanned
                    // but not matched. This lowers the score instead of aborting.
                    try
                    {
                        __Space.ReadData((ulong)Sector * __SectorSize, __SectorSize, v);
                        if (Validator.Validate(v, this, ref tag) != EStructureValidationStatus.Invalid)
                        {
                            if (r < 255)
                                r++;
                        }
                    }
                    catch
                    {
                    }

                    ScannedCount++;
                    if (ScannedCount == 255)
                        break;
                }

                // This leaves the outer loop once the inner loop has used up the budget.
                if (ScannedCount == 255)
                    break;
            }

            // Partition structures are sampled only when the file signatures left part of the
            // 255-sector budget.
            if (ScannedCount < 255)
            {
                if (StructuresByClass.ContainsKey(EStructureClass.PartitionFS))
                {
                    foreach (FSStructure Sector in StructuresByClass[EStructureClass.PartitionFS].EnumItems())
                    {
                        try
                        {
                            __Space.ReadData((ulong)Sector.Sector * __SectorSize, __SectorSize, v);
                            // Here each structure carries its own validator index, whereas in the
                            // file signature map the key is the index.
                            FSStructureValidator Validator = __Validators[Sector.ValidatorIndex];
                            if (Validator.Validate(v, this, ref tag) != EStructureValidationStatus.Invalid)
                            {
                                if (r < 255)
                                    r++;
                            }
                        }
                        catch
                        {
                        }
                        ScannedCount++;

                        if (ScannedCount == 255)
                            break;
                    }
                }
            }

            // When no sectors were read, the score is 0 instead of a division by zero.
            if (ScannedCount == 0)
                return (0);

            // r grows at most once per scanned sector, so r never exceeds ScannedCount and the
            // result stays within 0..255. Example: 51 matches out of 102 scanned gives 51*255/102
            // = 127.
            return ((byte)(((r * 0xFF) / ScannedCount)));
        }

        /// <summary>
        /// Lets a saved scan state build only its own types: those of this library, the primitives and strings,
        /// arrays of them, and the generic collections (with their comparers) over them.
        /// </summary>
        private sealed class ScanStateBinder : SerializationBinder
        {
            /// <summary>
            /// These are generic type definition names as given by Type.FullName, with the backtick
            /// arity. Dictionary serializes its comparer, so the comparer types for the key types
            /// must be allowed too.
            /// </summary>
            private static readonly HashSet<string> __Collections = new HashSet<string>
            {
                "System.Collections.Generic.Dictionary`2", "System.Collections.Generic.List`1",
                "System.Collections.Generic.KeyValuePair`2", "System.Collections.Generic.GenericEqualityComparer`1",
                "System.Collections.Generic.EnumEqualityComparer`1", "System.Collections.Generic.ObjectEqualityComparer`1"
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // With throwOnError false, an unresolvable name yields null, which is then
                // rejected with the same exception as a disallowed type.
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type == null || !IsScanStateType(type))
                {
                    throw new SerializationException("A scan state does not hold " + typeName);
                }
                return type;
            }

            private static bool IsScanStateType(Type type)
            {
                if (type.IsArray)
                {
                    // An array is allowed only when its element type is.
                    return IsScanStateType(type.GetElementType());
                }
                if (type.IsGenericType)
                {
                    foreach (Type argument in type.GetGenericArguments())
                    {
                        if (!IsScanStateType(argument))
                        {
                            return false;
                        }
                    }
                    // The arguments are checked first, then the definition. Example:
                    // Dictionary<int, PooledStorage<uint>> passes because int, uint, this
                    // library's PooledStorage`1 and Dictionary`2 all pass.
                    type = type.GetGenericTypeDefinition();
                }
                // Any type from this library's assembly is accepted, so validators and other state
                // types must be defined here to be loadable.
                return type.IsPrimitive || type == typeof(string) || type.Assembly == typeof(FSScannerContext).Assembly ||
                       __Collections.Contains(type.FullName);
            }
        }
    }
}
