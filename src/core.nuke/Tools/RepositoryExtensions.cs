/*
 * Git helpers that fetch from, repoint and push to the remote named origin, which must exist or
 * the lookups fail.
 */
using System.Linq;
using LibGit2Sharp;

namespace core.nuke.Tools
{
    public static class RepositoryExtensions
    {
        public static void FetchRepo(this Repository repo)
        {
            var origin = repo.Network.Remotes["origin"];
            // Uses origin's configured refspecs, so it fetches what a plain git fetch would.
            Commands.Fetch(repo, origin.Name, origin.FetchRefSpecs.Select(x => x.Specification), null, null);
        }

        public static void UpdateRemoteUrl(this Repository repo, string url)
        {
            repo.Network.Remotes.Update("origin", x => x.Url = url);
        }

        public static void Push(this Repository repo)
        {
            repo.Network.Push(repo.Network.Remotes["origin"], repo.Head.CanonicalName);
        }

        public static void CreateTagAndPush(this Repository repo, string name)
        {
            // Tags the current HEAD and pushes only that tag's ref, not the branch.
            var tag = repo.ApplyTag(name);
            repo.Network.Push(repo.Network.Remotes["origin"], tag.CanonicalName);
        }
    }
}
