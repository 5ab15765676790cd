using System.Linq;
using SOLROTIA.Common;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.FragWarehouse;
using SOLROTIA.IO;
using SOLROTIA.Logging;
using SOLROTIA.Shared.FragData;
using SOLROTIA.Storage.List;
using SOLROTIA.Storage.Repository;
using System;
using System.Collections.Generic;

namespace SOLROTIA.Storage
{
    public class StorageRescuer
    {
        /// <summary>
        /// Rebuilds the drive's fragment index from scratch: the database is deleted, then refilled
        /// from every store found on disk.
        /// </summary>
        public static void Rescue(LifeboatDrive drive, Guid sourceMachine, Guid workingMachine, OperationCanceller oc)
        {
            DictionaryID did = new DictionaryID(drive, sourceMachine, workingMachine);
            DictionaryDatabase.DeleteDatabase(did);
            foreach (string repositoryPath in new RepositoryPathList(did, oc))
            {
                FragRepository repository = new FragRepository(repositoryPath);
                    using (DictionaryWriter dWriter = new DictionaryWriter(did, oc))
                    {
                        dWriter.AddNewFrags(repository.GetAllDTOs());
                    }
            }
        }

        /// <summary>
        /// Makes the index for one store match the store's contents. If the store cannot be read,
        /// its file and its index rows are both deleted.
        /// </summary>
        internal static void RescueSingleRepository(DictionaryWriter dictionaryWriter, FragRepository repository)
        {
            LANVADEXLogger.Warn(LogKey.StorageIndex, "Rescuing frag store index as it does not match the store.");
            IEnumerable<DictionaryDTO> dtos = dictionaryWriter.SelectByRepositoryName(repository.ID.Name);
            List<DictionaryDTO> fragsInStore = new List<DictionaryDTO>();
            try
            {
                fragsInStore = repository.GetAllDTOs();
            }
            catch (InvalidFragRepositoryException)
            {
                SOLROTIA.IO.File.Delete(repository.RepositoryPath);
                dictionaryWriter.Delete(new[] { repository.ID.Name });
                return;
            }

            foreach(DictionaryDTO indexDTO in dtos)
            {
                // After this, only fragments whose description and hash have no index row remain,
                // and those are deleted from the store.
                fragsInStore.RemoveAll(d => d.Description == indexDTO.Description && d.FragHash == indexDTO.FragHash);
            }

            if (fragsInStore.Any())
            {
                LANVADEXLogger.Info(LogKey.StorageIndex, "Frag in repository but not in store.");
                repository.Delete(fragsInStore.Select(dto => dto.Description));
            }
            // Clearing and re-adding from the store afterwards makes the index exactly reflect
            // what is left in the store.
            dictionaryWriter.Delete(new[] { repository.ID.Name });
            dictionaryWriter.AddNewFrags(repository.GetAllDTOs());
        }

        internal static void RescueSingleRepository(FragRepository repository, OperationCanceller canceller)
        {
            using (DictionaryWriter dictionaryWriter = new DictionaryWriter(repository.ID.DictionaryID, canceller))
            {
                RescueSingleRepository(dictionaryWriter, repository);
            }
        }

        internal static void RescueSingleRepository(FragRepositoryID repositoryID, OperationCanceller canceller)
        {
            using (DictionaryWriter dictionaryWriter = new DictionaryWriter(repositoryID.DictionaryID, canceller))
            {
                FragRepository repository = new FragRepository(repositoryID);
                RescueSingleRepository(dictionaryWriter, repository);
            }
        }
    }
}
