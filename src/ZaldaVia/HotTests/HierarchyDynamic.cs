/*
 * Holds the two callbacks that shape a generated tree, plus the counts GenerateHierarchy reads
 * directly: InitialDirectoryNumber top-level directories and FileNumberOnLevels files per
 * directory. GetLevelSize receives a level index and the previous level's child count, and
 * GetFileSize receives a level and a file index. Both methods are virtual, so a subclass can
 * bypass the delegates.
 */
namespace ZaldaVia.HotTests
{
    public class HierarchyDynamic
    {
        public delegate int LevelSizeDynamicFunc(int currentLevel, int directoriesOnPrev);
        public delegate int FileSizeDynamicFunc(int level, int fileNumber);

        public HierarchyDynamic(int initialDirectoryNumber, int fileNumberOnLevels, LevelSizeDynamicFunc levelSizeDynamic, FileSizeDynamicFunc fileSizeDynamic)
        {
            InitialDirectoryNumber = initialDirectoryNumber;
            FileNumberOnLevels = fileNumberOnLevels;
            LevelSizeDynamic = levelSizeDynamic;
            FileSizeDynamic = fileSizeDynamic;
        }

        protected LevelSizeDynamicFunc LevelSizeDynamic { get; set; }
        protected FileSizeDynamicFunc FileSizeDynamic { get; set; }

        public int InitialDirectoryNumber { get; set; }
        public int FileNumberOnLevels { get; set; }

        public virtual int GetLevelSize(int currentLevel, int previousLevelSize)
        {
           return LevelSizeDynamic(currentLevel, previousLevelSize);
        }

        public virtual int GetFileSize(int currentLevel, int fileNumber)
        {
            return FileSizeDynamic(currentLevel, fileNumber);
        }        
    }
}
