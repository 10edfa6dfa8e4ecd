/*
 * Tests that BuildAllowedBases normalises its input and that ResolveAsync finds folders only
 * inside the bases. They also cover caching and cache invalidation, refusal of escaping, rooted
 * and empty paths, and reports of misses and timeouts.
 */
using Causeway;

/// <summary>The resolver's cache is static: every test works under a fresh root of its own.</summary>
public class DirectoryResolverTests
{
    [Fact]
    public async Task Resolve_FindsFolderInsideAllowedBasesAndCachesIt()
    {
        var temp = Directory.CreateTempSubdirectory("causeway-").FullName;
        var files = Path.Combine(temp, "Files");
        var work = Path.Combine(temp, "Work");
        var alpha = Directory.CreateDirectory(Path.Combine(files, "Projects", "Alpha")).FullName;
        var doubled = Directory.CreateDirectory(Path.Combine(files, "a", "b")).FullName;
        var underWork = Directory.CreateDirectory(Path.Combine(work, "a")).FullName;

        // A trailing separator is dropped, the duplicate work and the whitespace entry disappear,
        // and order is kept.
        var bases = DirectoryResolver.BuildAllowedBases(files + "\\", [work, work + "\\", " "]);
        Assert.Equal([files, work], bases);

        // The first lookup searches the disk; the repeat is answered from the cache.
        var first = await DirectoryResolver.ResolveAsync("Projects/Alpha", bases);
        Assert.Equal((alpha, files, false), (first.FullPath, first.MatchedBase, first.FromCache));
        var second = await DirectoryResolver.ResolveAsync("Projects/Alpha", bases);
        Assert.Equal((alpha, true), (second.FullPath, second.FromCache));

        // A doubled leading segment still resolves: Work\Work\a lands at work\a under the Work
        // base, and a\a\b at files\a\b.
        var anchored = await DirectoryResolver.ResolveAsync(@"Work\Work\a", bases);
        Assert.Equal((underWork, work), (anchored.FullPath, anchored.MatchedBase));
        Assert.Equal(doubled, (await DirectoryResolver.ResolveAsync(@"a\a\b", bases)).FullPath);

        // Once the folder is deleted, the cached entry is not returned, and a plain miss is
        // reported instead.
        Directory.Delete(alpha);
        var gone = await DirectoryResolver.ResolveAsync("Projects/Alpha", bases);
        Assert.Equal((null, false, false), (gone.FullPath, gone.FromCache, gone.Blocked));
    }

    [Fact]
    public async Task Resolve_RefusesEscapesRootedAndEmptyPaths_AndReportsMissesAndTimeouts()
    {
        var root = Directory.CreateTempSubdirectory("causeway-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "x"));
        IReadOnlyList<string> bases = [root];

        foreach (var refused in new[] { @"..\..\x", @"C:\x", "" })
            Assert.True((await DirectoryResolver.ResolveAsync(refused, bases)).Blocked, refused);

        var missing = await DirectoryResolver.ResolveAsync("Missing", bases);
        Assert.Equal((null, false, false), (missing.FullPath, missing.Blocked, missing.TimedOut));

        // A zero timeout reports TimedOut even though x exists.
        var late = await DirectoryResolver.ResolveAsync("x", bases, TimeSpan.Zero);
        Assert.Equal((null, true), (late.FullPath, late.TimedOut));
    }
}
