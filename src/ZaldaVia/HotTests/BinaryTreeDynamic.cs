using System;

namespace ZaldaVia.HotTests
{
    /// <summary>
    /// Info about binary tree dynamic
    /// </summary>
    public class BinaryTreeDynamic : HierarchyDynamic
    {
        public int fileSize;

        /// <param name="fileNumberOnLevels">How much files there will be in each directory</param>
        /// <param name="fileSize">What size is each file</param>
        public BinaryTreeDynamic(int initialDirectoryNumber,int fileNumberOnLevels, int fileSize)
            : base(initialDirectoryNumber, fileNumberOnLevels,null,null)
        {
            this.fileSize = fileSize;
        }
        /// <summary>
        /// returns 2^level
        /// </summary>
        public override int GetLevelSize(int currentLevel, int previousLevelSize)
        {
            return (int)Math.Pow(2, currentLevel);
        }

        /// <summary>
        /// Every file has the same size, whatever its level or number.
        /// </summary>
        public override int GetFileSize(int currentLevel, int fileNumber)
        {

            return fileSize;
        }
    }
}
