/*
 * Signals an invalid frag repository and carries its ID; StoredFragRetriever catches it and
 * rescues the repository.
 */
using System;

namespace SOLROTIA.Storage.Repository
{
    public class InvalidFragRepositoryException : Exception
    {
        public readonly FragRepositoryID RepositoryID;
        public InvalidFragRepositoryException(FragRepositoryID repositoryID)
            :base()
        {
            RepositoryID = repositoryID;
        }
    }
}
