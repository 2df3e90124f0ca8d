/*
 * Checks three path types through their public members: remote paths parsed from slash strings,
 * local paths under the temp folder, and internal paths made of numeric ids. The tests cover
 * relation flags, strict ancestry, name validation, value equality with typed nulls, combining,
 * splitting, parents, and mapping a local descendant onto a remote base.
 */
using System;
using System.IO;
using IBardCommon.Paths;
using IBardCommon.Paths.LocalPaths;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using Xunit;

namespace IBard.Core.Tests
{
    public class PathTests
    {
        /// <summary>
        /// Parses the string through Wrap; doubled and trailing slashes and a missing leading slash
        /// do not change the result, so "a//b/" equals "/a/b".
        /// </summary>
        private static IBardVisualRemotePath R(string path)
        {
            return IBardVisualRemotePath.Wrap(path);
        }

        [Fact]
        public void RelationsFollowTheOtherPathsPlace()
        {
            var a = R("/a");
            // Descendant/Prefix: the other path is this one or below it; Ancestor/Suffix: this one or above it.
            Assert.True(a.IsInRelationTo(R("/a"), Ancestry.Equal));
            Assert.True(a.IsInRelationTo(R("/a/b"), Ancestry.Descendant));
            Assert.True(a.IsInRelationTo(R("/a"), Ancestry.Prefix));
            Assert.False(a.IsInRelationTo(R("/"), Ancestry.Prefix));
            Assert.True(a.IsInRelationTo(R("/"), Ancestry.Ancestor));
            // Combined flags act as alternatives: Descendant | Ancestor passes for "/" through
            // Ancestor alone, while neither Suffix nor SamePath covers a child.
            Assert.False(a.IsInRelationTo(R("/a/b"), Ancestry.Suffix | Ancestry.SamePath));
            Assert.True(a.IsInRelationTo(R("/a/b"), Ancestry.PrefixInBoth));
            Assert.True(a.IsInRelationTo(R("/"), Ancestry.Descendant | Ancestry.Ancestor));
            // Matching goes by whole segments from the root: "/ab" and "/c/a" share characters or
            // a name with "/a" yet match no flag.
            Assert.False(a.IsInRelationTo(R("/ab"), Ancestry.Equal | Ancestry.Descendant | Ancestry.Ancestor));
            Assert.False(a.IsInRelationTo(R("/c/a"), Ancestry.SamePath | Ancestry.Prefix | Ancestry.Suffix));

            // IsAncestorOf is strict: a path is not its own ancestor, and a null argument gives
            // false rather than an exception.
            Assert.True(R("/").IsAncestorOf(a));
            Assert.True(a.IsAncestorOf(R("/a/b/c")));
            Assert.False(a.IsAncestorOf(a));
            Assert.False(a.IsAncestorOf(R("/ab")));
            Assert.False(a.IsAncestorOf(null));
        }

        [Fact]
        public void RemoteNamesAndPathsAreValidated()
        {
            foreach (char c in "\\/:*?\"<>|\t")
            {
                Assert.Contains(c, IBardVisualRemotePath.InvalidChars);
                Assert.False(IBardVisualRemotePath.IsRemotePathPartValid("a" + c + "b"));
            }
            // Inner spaces and dots pass; dot names and a trailing dot or space fail.
            Assert.True(IBardVisualRemotePath.IsRemotePathPartValid("report .v2.txt"));
            foreach (string bad in new[] { null, "", ".", "..", "name.", "name " })
            {
                Assert.False(IBardVisualRemotePath.IsRemotePathPartValid(bad));
            }
            Assert.Throws<ArgumentException>(() => R("/a").Combine("b:c"));

            Assert.True(R("/a/b").IsValid());
            // Building from a segment array takes "b?" as given; IsValid catches it afterwards.
            Assert.False(new IBardVisualRemotePath(new[] { "a", "b?" }).IsValid());
            // A single name may have 255 characters; 256 makes the path invalid.
            Assert.True(R("/" + new string('x', 255)).IsValid());
            Assert.False(R("/" + new string('x', 256)).IsValid());
        }

        [Fact]
        public void PathsCompareByValue()
        {
            // Typed null variables make the user-defined == and != run, so a null on one side
            // gives false in either order and null == null gives true.
            IBardVisualRemotePath nullRemote = null;
            Assert.True(R("/a/b") == new IBardVisualRemotePath(new[] { "a", "b" }));
            Assert.True(R("a//b/") == R("/a/b"));
            Assert.True(R("/a") != R("/A"));
            Assert.False(R("/a") == nullRemote || nullRemote == R("/a"));
            Assert.True(nullRemote == null);
            Assert.Equal(R("/a/b").GetHashCode(), R("/a/b").GetHashCode());
            Assert.True(R("/a").Equals((object)R("/a")));

            string dir = Path.Combine(Path.GetTempPath(), "x");
            IBardLocalPath nullLocal = null;
            // Local paths compare equal across IBardLocalPath and MountedLocalPath and ignore a
            // trailing separator; their hash codes agree too.
            Assert.True(IBardLocalPath.Wrap(dir) == MountedLocalPath.Wrap(dir + Path.DirectorySeparatorChar));
            Assert.False(IBardLocalPath.Wrap(dir) == nullLocal || nullLocal != null);
            Assert.Equal(IBardLocalPath.Wrap(dir).GetHashCode(), MountedLocalPath.Wrap(dir).GetHashCode());

            InternalPath nullInternal = null;
            Assert.True(new InternalPath(5).Combine(7) == new InternalPath(5).Combine(7));
            Assert.True(new InternalPath(5) != new InternalPath(7) && new InternalPath() != nullInternal);
            Assert.True(new InternalPath(5).Equals((object)new InternalPath(5)));
        }

        [Fact]
        public void LocalPathsCombineSplitAndMapToRemote()
        {
            var rootPath = IBardLocalPath.Wrap(Path.GetTempPath());
            var file = rootPath.Combine("a").Combine("b.txt");
            Assert.Equal(Path.Combine(Path.GetTempPath(), "a", "b.txt"), file.FullPath);
            Assert.Equal("b.txt", file.GetFileName());
            // Split gives one item per segment, so the file has two more items than the root, with
            // "a" at the index equal to the root's item count.
            Assert.Equal(rootPath.Split().Length + 2, file.Split().Length);
            Assert.Equal("a", file.Split()[rootPath.Split().Length]);
            Assert.IsType<MountedLocalPath>(file.GetParent());
            Assert.Equal(rootPath, file.GetParent().GetParent());
            Assert.True(rootPath.IsAncestorOf(file) && !file.IsAncestorOf(rootPath) && !file.IsAncestorOf(file));
            Assert.False(rootPath.Combine("a").IsAncestorOf(rootPath.Combine("ab")));
            Assert.Throws<ArgumentException>(() => rootPath.Combine("a" + Path.DirectorySeparatorChar + "b"));

            // The volume root of the temp folder has no parent, so GetParent gives null.
            var top = IBardLocalPath.Wrap(Path.GetPathRoot(Path.GetTempPath()));
            Assert.Null(top.GetParent());

            // TransformDescendants strips the local base and appends the rest to the remote base:
            // temp/a/b.txt minus temp is a/b.txt, giving /Backup/a/b.txt; the base itself maps to
            // /Backup, and a path above the base throws.
            Assert.Equal(R("/Backup/a/b.txt"), PathUtils.TransformDescendants(R("/Backup"), rootPath, file));
            Assert.Equal(R("/Backup"), PathUtils.TransformDescendants(R("/Backup"), rootPath, rootPath));
            Assert.Throws<ArgumentException>(() => PathUtils.TransformDescendants(R("/Backup"), file, rootPath));
        }

        [Fact]
        public void InternalPathsCombineAndNest()
        {
            // The parameterless constructor gives the root with no ids; Combine appends one id, so
            // 5, 9 and 12 make [5, 9, 12] whose Last is 12.
            var root = new InternalPath();
            var user = new InternalPath(5);
            var file = user.Combine(9).Combine(12);
            Assert.Empty(root.IdPath);
            Assert.Equal(new ulong[] { 5, 9, 12 }, file.IdPath);
            Assert.Equal(12UL, file.Last);
            Assert.Equal(user.Combine(9), file.GetParent());
            Assert.Equal(root, user.GetParent());
            Assert.Null(root.GetParent());
            // Unlike IsAncestorOf, IsAncestorPathOf is inclusive: a path counts as its own
            // ancestor, and the root is an ancestor of the file.
            Assert.True(user.IsAncestorPathOf(file) && user.IsAncestorPathOf(user) && root.IsAncestorPathOf(file));
            Assert.False(file.IsAncestorPathOf(user) || new InternalPath(6).IsAncestorPathOf(file));
        }
    }
}
