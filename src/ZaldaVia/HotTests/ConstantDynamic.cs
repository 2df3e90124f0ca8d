/*
 * Hierarchy shape for hot tests where every level has the same size and every file has the same
 * fixed size, whatever level or file number is asked for.
 */
namespace ZaldaVia.HotTests
{
    public class ConstantDynamic : HierarchyDynamic
    {
        public int fileSize;
        public ConstantDynamic(int initialDirectoryNumber, int fileNumberOnLevels, int fileSize)
            : base(initialDirectoryNumber, fileNumberOnLevels,null,null)
        {
            this.fileSize = fileSize; 
        }
        public override int GetFileSize(int currentLevel, int fileNumber)
        {
            return fileSize;
        }

        /// <summary>
        /// Both branches return InitialDirectoryNumber, so level 0 gets no special size: with 3,
        /// every call returns 3.
        /// </summary>
        public override int GetLevelSize(int currentLevel, int previousLevelSize)
        {
            if (currentLevel == 0)
            {
                return InitialDirectoryNumber;
            }
            else
            {
                return InitialDirectoryNumber;
            }
        }

    }
}
