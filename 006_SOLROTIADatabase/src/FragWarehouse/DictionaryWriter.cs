/*
 * Opens one dictionary database for writing and maintains its WarehouseDictionary rows. It lists
 * frags by repository, deletes frags singly or by repository, finds where new frags can be
 * appended, and inserts new frag entries. Methods use pooled SQLiteCommand objects and reuse their
 * SQLiteParameter objects across loop iterations by changing only Value; where two commands share
 * a key, the same parameter objects are added to both. If the database is found corrupt at
 * construction, every public method except Dispose throws InvalidOperationException. Offsets stay
 * contiguous: deleting a frag pulls later frags in that repository back by its length plus header.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using SOLROTIA.Common.Threading;
using SOLROTIA.Logging;
using SOLROTIA.Shared.FragData;

namespace SOLROTIA.Database.FragWarehouse
{
    public class DictionaryWriter : DictionaryOperator, IDisposable
    {
        /// <summary>
        /// Null when construction found the database corrupt, which is why Dispose checks it before
        /// disposing.
        /// </summary>
        private readonly DictionaryDatabase dictionaryDB;

        /// <summary>
        /// True if the database cannot be opened because it is corrupt.
        /// </summary>
        public readonly bool IsDBCorrupt;

        public DictionaryWriter(DictionaryID dbID, OperationCanceller oc)
            : base(dbID, oc)
        {
            try
            {
                this.dictionaryDB = DictionaryDatabase.OpenForWrite(this.DatabaseID, Canceller);
            }
            catch (SQLiteException e)
            {
                // Only a result code that SQLiteErrorCodeInterpreter classes as a bad database is
                // absorbed, which leaves the object good only for Dispose and IsDBCorrupt checks.
                // Any other SQLite error escapes the constructor.
                if (SQLiteErrorCodeInterpreter.IsBadDatabase(e.ResultCode))
                    this.IsDBCorrupt = true;
                else
                    throw;
            }
        }

        #region Public Methods
        /// <summary>
        /// Dispose of the dictionary DB
        /// </summary>
        public void Dispose()
        {
            if (this.dictionaryDB != null)
            {
                this.dictionaryDB.Dispose();
            }
        }

        /// <summary>
        /// Select the frag data from the warehouse dictionary by RepositoryName.
        /// </summary>
        public IEnumerable<DictionaryDTO> SelectByRepositoryName(int fragRepositoryName)
        {
            // Because this method is an iterator, this check and the query below run only when the
            // caller starts enumerating, not when the method is called.
            if (this.IsDBCorrupt)
                throw new InvalidOperationException("dictionary DB is corrupt. please fix before continuing");

            DataTable dt = new DataTable();
            DictionarySchema schema = new DictionarySchema();

            // The repository number is an int and is formatted straight into the SQL text rather
            // than bound as a parameter.
            string sql =
                String.Format("SELECT {0} FROM {1} WHERE RepositoryName = {2}",
                            schema.Columns, schema.TableName, fragRepositoryName);

            dt = this.dictionaryDB.ExecuteQuery(sql);

            foreach (DataRow row in dt.Rows)
            {
                // Each row becomes a DTO tagged with the caption of this database's drive.
                yield return new DictionaryDTO(row, this.DatabaseID.Drive.Caption);
            }
        }

        /// <summary>
        /// Delete the fragData with the indicated repository names from the warehouse dictionary.
        /// </summary>
        public void Delete(IEnumerable<int> fragRepositoryNames)
        {
            if (this.IsDBCorrupt)
                throw new InvalidOperationException("dictionary DB is corrupt. please fix before continuing");

            // One command and one parameter serve every name; only the parameter value changes per
            // iteration. An empty sequence deletes nothing.
            SQLiteCommand deleteCmd = SQLiteCommandPool.Get(DictionarySchema.DeleteByRepositorySQL);

            SQLiteParameter repositoryNameParam = SQLiteParameterPool.Get("$RepositoryName", DbType.Int32);
            deleteCmd.Parameters.Add(repositoryNameParam);

            foreach (int name in fragRepositoryNames)
            {
                repositoryNameParam.Value = name;
                this.dictionaryDB.ExecuteNonQuery(deleteCmd);
            }
        }

        /// <summary>
        /// Deletes the specified FragDescriptions from storage.
        /// </summary>
        /// <param name="fragsToDelete">Frags that should be deleted.</param>
        /// <param name="fragHeaderLength">Space occupied by the header of a single frag.</param>
        /// <returns>True if the dictionary holds no more fragData after the delete.</returns>
        public bool Delete(IEnumerable<FragDescription> fragsToDelete, int fragHeaderLength)
        {
            if (this.IsDBCorrupt)
                throw new InvalidOperationException("dictionary DB is corrupt. please fix before continuing");

            bool allDeleted = false;

            SQLiteCommand deleteCmd = SQLiteCommandPool.Get(DictionarySchema.DeleteSQL);

            // parameters used to delete records
            SQLiteParameter fileIdParam = SQLiteParameterPool.Get("$SourceFileGUID", DbType.Guid);
            SQLiteParameter chunkIdParam = SQLiteParameterPool.Get("$ChunkID", DbType.Int16);
            SQLiteParameter fragIdParam = SQLiteParameterPool.Get("$FragID", DbType.Int16);
            
            deleteCmd.Parameters.Add(fileIdParam);
            deleteCmd.Parameters.Add(chunkIdParam);
            deleteCmd.Parameters.Add(fragIdParam);

            // Shares the three key parameters with deleteCmd, so assigning each Value once per
            // frag binds both the lookup and the delete.
            SQLiteCommand getRepositoryInfoCmd = SQLiteCommandPool.Get("SELECT RepositoryName, RepositoryOffset, Length FROM " +
                "WarehouseDictionary WHERE SourceFileGUID = $SourceFileGUID AND " +
                "ChunkID = $ChunkID AND FragID = $FragID");
            getRepositoryInfoCmd.Parameters.Add(fileIdParam);
            getRepositoryInfoCmd.Parameters.Add(chunkIdParam);
            getRepositoryInfoCmd.Parameters.Add(fragIdParam);

            // parameters used to update the RepositoryOffset of frags
            SQLiteCommand updateCmd = SQLiteCommandPool.Get("UPDATE WarehouseDictionary SET RepositoryOffset = RepositoryOffset - " +
                "$Length WHERE RepositoryOffset > $RepositoryOffset AND RepositoryName = $RepositoryName");
            // These parameters drive the shift of later frags in the same repository. The strict
            // greater-than in the update leaves the deleted frag's own row untouched.
            SQLiteParameter newOffsetParam = SQLiteParameterPool.Get("$RepositoryOffset", DbType.Int32);
            SQLiteParameter nameParam = SQLiteParameterPool.Get("$RepositoryName", DbType.Int32);
            SQLiteParameter lengthParam = SQLiteParameterPool.Get("$Length", DbType.Int32);

            updateCmd.Parameters.Add(newOffsetParam);
            updateCmd.Parameters.Add(nameParam);
            updateCmd.Parameters.Add(lengthParam);

            foreach (FragDescription desc in fragsToDelete)
            {
                fileIdParam.Value = desc.SourceFileGUID;
                chunkIdParam.Value = (short)desc.ChunkID;
                fragIdParam.Value = (short)desc.FragID;

                // get repository info first
                DataRow repositoryData = this.dictionaryDB.ExecuteRowQuery(getRepositoryInfoCmd);

                // A frag key with no dictionary row is skipped, so unknown frags neither shift
                // offsets nor raise errors.
                if (repositoryData != null)
                {
                    // move the following frags back by the length and header of the deleted frag
                    newOffsetParam.Value = Convert.ToInt32(repositoryData["RepositoryOffset"]);
                    nameParam.Value = Convert.ToInt32(repositoryData["RepositoryName"]);
                    // The header is added because each stored frag occupies its length plus one
                    // header. For example, deleting a frag at offset 100 with Length 50 and an
                    // 8-byte header subtracts 58, which moves a neighbour at 158 to 100.
                    lengthParam.Value = Convert.ToInt32(repositoryData["Length"]) + fragHeaderLength;
                    this.dictionaryDB.ExecuteNonQuery(updateCmd);

                    // and then delete the frag
                    this.dictionaryDB.ExecuteNonQuery(deleteCmd);
                }
            }

            // check for any remaining frags
            string sql = "SELECT EXISTS (SELECT SourceFileGUID FROM WarehouseDictionary LIMIT (1))";

            // The check covers the whole table, not only the repositories touched here, so the
            // method returns true only when the dictionary is empty after the deletes.
            bool anyPeerOrigin = this.dictionaryDB.ExecuteExists(sql);

            if (!anyPeerOrigin)
                allDeleted = true;

            return allDeleted;
        }
        
        /// <summary>
        /// Get the free space in all repositories.
        /// </summary>
        /// <param name="fragStoreHeaderLength">Space occupied by a single fragStore FragMetaData.</param>
        /// <param name="maxFragStoreLength">The maximum permitted fragstore length.</param>
        /// <returns>A list of locations, in fragWarehouse, where a fragment can be written.</returns>
        public List<RepositoryLocation> GetFreeRepositoryLocations(int fragStoreHeaderLength, int maxFragStoreLength)
        {
            if (this.IsDBCorrupt)
                throw new InvalidOperationException("dictionary DB is corrupt. please fix before continuing");

            // The first SELECT gives, for each repository, the end of its last frag (offset plus
            // length plus one header). It keeps only repositories whose end is still below
            // maxFragStoreLength. The second SELECT adds offset 0 in a repository numbered one
            // past the highest; when the table is empty that repository is 0, because COALESCE
            // turns the NULL MAX into -1. Example with header 8 and limit 1000: repository 0 with
            // frags at 0 (length 100) and 108 (length 200) yields (0, 316). A repository ending at
            // 1004 is dropped, and if the highest name is 1 the extra row is (2, 0).
            string sql = string.Format("SELECT MAX(RepositoryOffset + Length + {0}) AS Offset, RepositoryName " +
                                        "\r\nFROM WarehouseDictionary " +
                                        "\r\nGROUP BY RepositoryName" +
                                        "\r\nHAVING MAX(RepositoryOffset + Length + {0}) < {1} " +
                                        "\r\nUNION " +
                                        "\r\nSELECT 0 as Offset, COALESCE(MAX(RepositoryName), -1) + 1" +
                                        "\r\nFROM WarehouseDictionary ",
                                        fragStoreHeaderLength, maxFragStoreLength);

            DataTable dt = null;

            try
            {
                dt = this.dictionaryDB.ExecuteQuery(sql);
            }
            catch (SQLiteException e)
            {
                // A missing table is created through AddMissingTablesAndColumns and the query is
                // retried once. A second failure, or any other SQLite error, propagates.
                if (e.Message.Contains("no such table"))
                {
                    this.dictionaryDB.AddMissingTablesAndColumns();
                    dt = this.dictionaryDB.ExecuteQuery(sql);
                }
                else
                    throw;
            }

            List<RepositoryLocation> list = new List<RepositoryLocation>();
            foreach (DataRow row in dt.Rows)
            {
                // A UNION takes its column names from the first SELECT, so the second SELECT's
                // unnamed repository expression is also read here as RepositoryName.
                list.Add(new RepositoryLocation(Convert.ToInt32(row["RepositoryName"]), Convert.ToInt32(row["Offset"])));
            }

            return list;
        }

        /// <summary>
        /// Stores new data in the fragment dictionary
        /// </summary>
        /// <param name="fragsToStore">Data used to store new entries in the warehouse</param>
        /// <returns>The written and the already existing entries</returns>
        public DictionaryWriteResult AddNewFrags(IEnumerable<DictionaryDTO> fragsToStore)
        {
            if (this.IsDBCorrupt)
                throw new InvalidOperationException("dictionary DB is corrupt. please fix before continuing");

            // An empty input returns an empty result without touching the database or reading
            // IsNewDatabase.
            if (!fragsToStore.Any())
                return new DictionaryWriteResult();

            SQLiteCommand addCmd;
            SQLiteParameter nameParam, chunkIdParam, fragIdParam, lengthParam, RepositoryNameParam,
                RepositoryOffsetParam, hashParam;

            InitInsertCommand(out addCmd, out nameParam, out chunkIdParam, 
                out fragIdParam, out lengthParam, out RepositoryNameParam,
                out RepositoryOffsetParam, out hashParam);

            DictionarySchema schema = new DictionarySchema();

            // The lookup reuses the insert's key parameters, so after a failed insert it finds the
            // stored row under the same source file, chunk and frag IDs.
            SQLiteCommand selectCmd = SQLiteCommandPool.Get(
                string.Format("SELECT {0} FROM {1} WHERE SourceFileGUID = $SourceFileGUID AND ChunkID = $ChunkID AND FragID = $FragID",
                schema.Columns, schema.TableName));
            selectCmd.Parameters.Add(nameParam);
            selectCmd.Parameters.Add(chunkIdParam);
            selectCmd.Parameters.Add(fragIdParam);

            DictionaryWriteResult result = new DictionaryWriteResult();
            
            try
            {
                // determine if this is a new database
                result.IsNewSourcePeer = this.dictionaryDB.IsNewDatabase;

                foreach (DictionaryDTO frag in fragsToStore)
                {
                    nameParam.Value = frag.Description.SourceFileGUID;
                    chunkIdParam.Value = (short)frag.Description.ChunkID;
                    fragIdParam.Value = (short)frag.Description.FragID;
                    lengthParam.Value = frag.SizeBytes;
                    RepositoryNameParam.Value = frag.RepositoryName;
                    RepositoryOffsetParam.Value = frag.RepositoryOffset;
                    hashParam.Value = frag.FragHash;

                    // bail on add loop if cancellation pending or a problem with the 
                    // specified frag source file
                    if (this.IsCancellationPending ||
                        frag.Description.SourceFileGUID == Guid.Empty)
                    {
                        // Stopping keeps the frags already handled in the result and skips the
                        // rest. The result is still returned normally rather than as an error.
                        break;
                    }

                    // add the index
                    if (AddIndex(addCmd))
                    {
                        result.WrittenFrags.Add(frag);
                    }
                    else
                    {
                        // A constraint failure means the key already exists. ExistingFrags
                        // receives the stored row, whose hash, length or location may differ from
                        // the requested frag.
                        result.ExistingFrags.Add(new DictionaryDTO(this.dictionaryDB.ExecuteRowQuery(selectCmd), this.DatabaseID.Drive.Caption));
                    }
                }
            }
            catch (SQLiteException sqlE)
            {
                // A bad-database error ends the loop and returns the partial result flagged as
                // corrupt. Other SQLite errors propagate after the finally block frees the insert
                // command.
                result.IsStorageDatabaseCorrupt =
                  SQLiteErrorCodeInterpreter.IsBadDatabase(sqlE.ResultCode);
                if (!result.IsStorageDatabaseCorrupt)
                    throw;
            }
            finally
            {
                // return the cmd to the pool
                SQLiteCommandPool.Free(addCmd);
            }
            return result;
        }

        private static void InitInsertCommand(out SQLiteCommand cmd, out SQLiteParameter nameParam, out SQLiteParameter chunkIdParam, out SQLiteParameter fragIdParam, out SQLiteParameter lengthParam, out SQLiteParameter RepositoryNameParam, out SQLiteParameter RepositoryOffsetParam, out SQLiteParameter hashParam)
        {
            // Builds the pooled insert command with one parameter for each $ placeholder in
            // InsertSQL. The Int16 parameters match the SMALLINT key columns. AddNewFrags sets the
            // values per frag and frees the command when done.
            cmd = SQLiteCommandPool.Get(DictionarySchema.InsertSQL);

            nameParam = SQLiteParameterPool.Get("$SourceFileGUID", DbType.Guid);
            chunkIdParam = SQLiteParameterPool.Get("$ChunkID", DbType.Int16);
            fragIdParam = SQLiteParameterPool.Get("$FragID", DbType.Int16);
            lengthParam = SQLiteParameterPool.Get("$Length", DbType.Int32);
            RepositoryNameParam = SQLiteParameterPool.Get("$RepositoryName", DbType.Int32);
            RepositoryOffsetParam = SQLiteParameterPool.Get("$RepositoryOffset", DbType.Int32);
            hashParam = SQLiteParameterPool.Get("$Hash", DbType.Guid);

            cmd.Parameters.Add(nameParam);
            cmd.Parameters.Add(chunkIdParam);
            cmd.Parameters.Add(fragIdParam);
            cmd.Parameters.Add(lengthParam);
            cmd.Parameters.Add(RepositoryNameParam);
            cmd.Parameters.Add(RepositoryOffsetParam);
            cmd.Parameters.Add(hashParam);
        }
        #endregion Public Methods

        #region Private Methods
        /// <summary>
        /// Returns true when the insert succeeds and false when SQLite reports a constraint
        /// violation, which the unique key index raises for a frag already stored. That case is
        /// logged at debug level; any other SQLite error is rethrown.
        /// </summary>
        private bool AddIndex(SQLiteCommand cmd)
        {
            try
            {
                this.dictionaryDB.ExecuteNonQuery(cmd);
                return true;
            }
            catch (SQLiteException e)
            {
                if (e.ResultCode == SQLiteErrorCode.Constraint)
                {
                    LANVADEXLogger.Debug(
                        LogKey.FWH, 
                        String.Format("Frag already exists. Storage DB {0}", 
                            this.dictionaryDB.DatabaseFileInfo.Name));
                    return false;
                }
                else
                    throw;
            }
        }
        #endregion
    }
}
