/*
 * Starts git over HTTP against the VcsFixture server. A known token in the URL must clone the
 * seeded team/three repository and push a commit that the fixture's store then reports as the last
 * on main, while an unknown token must be refused.
 */
namespace Jalridex.Mddso.SourceCode.Tests;

public class VcsServerTests(VcsFixture vcs) : IClassFixture<VcsFixture>
{
    [Fact]
    public async Task A_token_clones_and_pushes_over_git_and_an_unknown_one_is_refused()
    {
        var work = Directory.CreateTempSubdirectory("vcs-clone").FullName;
        try
        {
            // The user and token are passed as userinfo in the clone URL.
            var url = vcs.VcsUrl.Replace("http://", "http://alice:token-alice@") + "/git/team/three.git";
            VcsFixture.Git(work, "clone", "--quiet", url, "three");
            var clone = Path.Combine(work, "three");
            Assert.True(File.Exists(Path.Combine(clone, "src", "lib", "util.js")));
            Assert.Contains("origin/develop", VcsFixture.Git(clone, "branch", "-r"));

            await File.WriteAllTextAsync(Path.Combine(clone, "new.txt"), "new");
            VcsFixture.Git(clone, "add", ".");
            VcsFixture.Git(clone, "-c", "user.name=a", "-c", "user.email=a@b", "commit", "--quiet", "-m", "pushed");
            VcsFixture.Git(clone, "push", "--quiet", "origin", "main");
            var repository = vcs.Store.Find("team", "three")!;
            Assert.Equal("pushed", (await vcs.Store.LastCommit(repository, "main"))!.Message);

            // Run returns the exit code and output instead of asserting success, so the expected
            // refusal can be checked.
            var (code, output) = VcsFixture.Run("git", work, [], "clone", "--quiet", url.Replace("token-alice", "token-unknown"), "refused");
            Assert.NotEqual(0, code);
            Assert.Contains("Authentication failed", output);
        }
        finally
        {
            Directory.Delete(work, recursive: true);
        }
    }
}
