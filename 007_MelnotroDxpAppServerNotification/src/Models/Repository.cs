/*
 * Looks up users by Guid or user name, projects by Guid, and the project whose path within a named
 * TblVcsRepositories row holds a given directory, all through the DataContext it is given. Each
 * lookup gives the first match, or null.
 */
namespace Melnotro.DxpAppServer.NotificationPlugins.VcsPlugin.Models
{
    using System.Linq;
    using Data;
    using NotificationsCommon.Data;

    public class Repository : IRepository
    {
        private readonly DataContext context;

        public Repository(DataContext context)
        {
            this.context = context;
        }

        public TblUser GetUserById(string id)
        {
            return context.Users.FirstOrDefault(m => m.Guid == id);
        }

        public TblUser GetUserByName(string name)
        {
            return context.Users.FirstOrDefault(m => m.UserName == name);
        }

        public TblProject GetProjectById(string id)
        {
            return context.Projects.FirstOrDefault(m => m.Guid == id);
        }

        /// <summary>
        /// The project of the named repository whose path is the directory or holds it; the deepest
        /// such path wins. Both separators count, so "trunk\proj" holds "/trunk/proj/src".
        /// </summary>
        public TblProject GetProjectByDirectory(string repositoryName, string directoryName)
        {
            // Example: with project paths "trunk" and "trunk/proj", the directory
            // "/trunk/proj/src" normalizes to "trunk/proj/src"; both paths match as a prefix
            // followed by "/", and the longer "trunk/proj" wins. Projects are loaded with ToList
            // first because NormalizePath cannot be translated into SQL.
            var directory = NormalizePath(directoryName);
            return (from project in context.Projects
                    join repository in context.TblVcsRepositories on project.RepositoryGuid equals repository.Guid
                    where repository.Hrid == repositoryName
                    select project).ToList()
                .Where(m => directory == NormalizePath(m.RepositoryPath) || directory.StartsWith(NormalizePath(m.RepositoryPath) + "/"))
                .OrderByDescending(m => NormalizePath(m.RepositoryPath).Length)
                .FirstOrDefault();
        }

        private static string NormalizePath(string path)
        {
            // A null path becomes empty. An empty project path then matches only an empty
            // directory, since the prefix test needs the directory to start with "/" and a
            // normalized path never does.
            return (path ?? string.Empty).Replace('\\', '/').Trim('/');
        }
    }
}
