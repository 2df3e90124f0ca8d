/*
 * Describes one cache change as a parent folder plus a flag for the whole subtree. It has value
 * equality, so two descriptions of the same change can be compared as equal.
 */
namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem
{
    /// <summary>
    /// The children of the folder ParentAffected changed; with WholeSubtreeAffected, anything below it may have.
    /// </summary>
    internal class CacheChangeDescription : ICacheChangeDescription
    {
        public CacheChangeDescription(InternalPath parentAffected, bool wholeSubtreeAffected)
        {
            ParentAffected = parentAffected;
            WholeSubtreeAffected = wholeSubtreeAffected;
        }

        public bool WholeSubtreeAffected { get; private set; }
        public InternalPath ParentAffected { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as CacheChangeDescription;
            // ParentAffected is compared with ==, so equality follows InternalPath's == operator.
            return other != null && other.ParentAffected == ParentAffected && other.WholeSubtreeAffected == WholeSubtreeAffected;
        }

        public override int GetHashCode()
        {
            // XOR with 1 gives a folder-only change and a subtree change of the same folder
            // different hashes.
            return ParentAffected.GetHashCode() ^ (WholeSubtreeAffected ? 1 : 0);
        }

        public override string ToString()
        {
            // For example, a subtree change prints as the path followed by " and below".
            return ParentAffected + (WholeSubtreeAffected ? " and below" : string.Empty);
        }
    }
}
