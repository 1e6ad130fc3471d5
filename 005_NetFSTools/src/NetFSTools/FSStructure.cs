using System;

namespace NetFSTools
{
    /// <summary>
    /// Описывает местоположение файловой структуры.
    /// </summary>
    [Serializable]
    public struct FSStructure
    {
        /// <summary>
        /// Создает новый описатель местоположения файловой структуры.
        /// </summary>
        /// <param name="Sector">Сектор, в котором расположена файловая структура.</param>
        /// <param name="ValidatorIndex">Индекс валидатора файловой структуры.</param>
        /// <param name="TagValue">Тег сектора.</param>
        public FSStructure(uint Sector, int ValidatorIndex, uint TagValue)
        {
            __Sector = Sector;
            __Tag = TagValue;
            __ValidatorIndex = ValidatorIndex;
        }

        /// <summary>
        /// Сектор, в котором расположена файловая структура.
        /// </summary>
        public uint Sector { get { return (__Sector); } }

        /// <summary>
        /// Индекс валидатора файловой структуры.
        /// </summary>
        public int ValidatorIndex { get { return (__ValidatorIndex); } }

        /// <summary>
        /// Возвращает валидатор файловой структуры для указанного контекста сканирования.
        /// </summary>
        /// <param name="Context">Контекст сканирования.</param>
        /// <returns></returns>
        public FSStructureValidator GetValidator(FSScannerContext Context)
        {
            // ValidatorIndex must be a valid position in Context.Validators. default(FSStructure)
            // carries index 0, so it resolves to the first validator.
            return (Context.Validators[__ValidatorIndex]);
        }

        /// <summary>
        /// Тег сектора.
        /// </summary>
        public uint Tag
        {
            get { return (__Tag); }
            // Because this is a struct, setting Tag changes only this copy. A value taken from a
            // collection or property must be stored back for the change to persist.
            set { __Tag = value; }
        }

        private uint __Sector;
        private uint __Tag;
        private int __ValidatorIndex;
    }
}
