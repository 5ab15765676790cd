/*
 * Hands out ClientSourceFile records from a pool constructed with a size of 1500, so callers reuse
 * objects instead of allocating new ones. Every Get overload goes through the parameterless Get,
 * which resets the record first. The record is then filled from a data row or from file metadata,
 * and the caller hands it back with Free when done.
 */
using System;
using SOLROTIA.IO;

namespace SOLROTIA.Database
{
    public static class ClientSourceFilePool
    {
        private static ObjectPool<Backup.Record.ClientSourceFile> _pool = new ObjectPool<Backup.Record.ClientSourceFile>(1500);

        public static Backup.Record.ClientSourceFile Get(System.Data.DataRow dr)
        {
            var csf = Get();
            csf.MapData(dr);
            return csf;
        }

        public static Backup.Record.ClientSourceFile Get(string fullPath)
        {
            // The FileInfo is only borrowed while its values are copied into the record, and it
            // goes back to its pool straight away.
            var fileInfo = FileInfoPool.Get(fullPath);
            var csf = Get(fileInfo);
            FileInfoPool.Free(fileInfo);
            return csf;
        }

        public static Backup.Record.ClientSourceFile Get(SOLROTIA.IO.FileInfo fileInfo)
        {
            var csf = Get();
            csf.FullPath = fileInfo.FullName;
            csf.SizeBytes = fileInfo.Length;
            csf.LastWriteDate = fileInfo.LastWriteTime;
            // Each call gets a fresh random storage name, so two records built for the same path
            // carry different StorageName values.
            csf.StorageName = Guid.NewGuid();
            csf.FileState = Shared.FileState.Principle;
            csf.FileStateModifiedDate = DateTime.Now;
            csf.ProcessState = Shared.ProcessState.PendingBackup;
            csf.ProcessStateModifiedDate = DateTime.Now;
            csf.FRN = fileInfo.FRN;
            return csf;
        }

        public static Backup.Record.ClientSourceFile Get()
        {
            Backup.Record.ClientSourceFile csf = _pool.Get();
            // When the pool returns null a new record is created. ResetObject runs on both paths,
            // so a reused record keeps no fields from its previous use.
            if(csf == null)
                csf = new Backup.Record.ClientSourceFile();
            csf.ResetObject();
            return csf;
        }

        public static void Free(Backup.Record.ClientSourceFile item)
        {
            // Null is ignored, so callers can free without checking.
            if (item != null)
                _pool.Free(item);
        }

        public static void LogStats()
        {
            _pool.LogStats();
        }
    }
}
