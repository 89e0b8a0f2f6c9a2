/*
 * Reports whether the git repository at a stored path is dirty, reopening it through LibGit2Sharp
 * on every read, so nothing is cached.
 */
using LibGit2Sharp;

public class RepositoryInformation
{
    readonly string path;

    RepositoryInformation(string path)
    {
        this.path = path;
    }

    public static RepositoryInformation GetRepositoryInformationForPath(string path)
    {
        return new RepositoryInformation(path);
    }

    public bool HasUncommittedChanges
    {
        get
        {
            using var repo = new Repository(path);
            return repo.RetrieveStatus().IsDirty;
        }
    }
}
