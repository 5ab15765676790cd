/*
 * Gives access to the Promotion.s3db file in the application data folder and declares its one
 * table, Promotions, to BaseDatabase. Instances come from OpenForWrite, which uses a transaction,
 * or from OpenForRead, which does not. Every instance passes the same static lock object to the
 * base. Static helpers create, delete and test for the file, and ResetDatabase deletes the file
 * and then creates it again.
 */
using System;
using System.Data.SQLite;
using SOLROTIA.Database.Messaging.Schema;
using SOLROTIA.Database.Schema;
using SOLROTIA.Database.Backup;
using SOLROTIA.Database.Paging;
using SOLROTIA.IO;
using SOLROTIA.Logging;
using System.Collections.Generic;
using System.Globalization;


namespace SOLROTIA.Database.Promotion
{
	public class PromotionDatabase : BaseDatabase
	{
		#region Fields
		
		#region messageSyncRoot

	    /// <summary>
	    /// Passed to the base constructor by every instance, so all opens of this file share one
	    /// lock object.
	    /// </summary>
	    private static readonly object messageSyncRoot = new object();

		#endregion

		#endregion

		#region MyTables

		public override IEnumerable<SchemaDefinition> MyTables
		{
			get
			{
				yield return new PromotionsSchema();
			}
		}

		#endregion
		
		#region IsDatabaseRecoverable

		protected override bool IsDatabaseRecoverable
		{
			get { return false; }
		}

		#endregion

		#region Constructor

		protected PromotionDatabase(bool useTransaction)
			: base(useTransaction, FileInfoPool.Get(GetPromotionDBPath()), messageSyncRoot, LogKey.PromotionDatabase)
		{

		}

		#endregion

		#region Methods

		#region Open()

		public static PromotionDatabase OpenForWrite()
		{
			return new PromotionDatabase(true);
		}

		internal static PromotionDatabase OpenForRead()
		{
			return new PromotionDatabase(false);
		}

		#endregion

		#region CreateDatabase()

		/// <summary>
		/// An error during creation is logged and not rethrown, so the caller gets no signal that
		/// creation failed.
		/// </summary>
		public static void CreateDatabase()
		{
			LANVADEXLogger.Debug(
                LogKey.PromotionDatabase, 
                string.Format("Creating database {0}", GetPromotionDBPath()));

			try
			{
				// create the database
				using (new PromotionDatabase(false))
				{

				}
			}
			catch (Exception ex)
			{
				LANVADEXLogger.Error(LANVADEXLogger.DefaultCategoryID, "Failure in CreateDatabase()", ex);
			}
		}

		#endregion

		#region DeleteDatabase()
		public static void DeleteDatabase()
		{
            Delete(GetPromotionDBPath(), null);
		}
		#endregion
		#region Exists()
        public static bool Exists()
        {
            return File.Exists(GetPromotionDBPath());
        }
		#endregion
		#region CreationDate()
		private static DateTime CreationDate()
		{
			FileInfo info = new FileInfo(GetPromotionDBPath());
			return info.CreationTime;
		}
		#endregion
		#region GetPromotionDBPath()
		/// <summary>
		/// The literal supplies the backslash, so AppDataPath is expected not to end with one: a
		/// folder X gives X\Promotion.s3db.
		/// </summary>
		private static string GetPromotionDBPath()
		{
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}", Globals.AppDataPath, "\\Promotion.s3db");
		}
		#endregion

		#region ResetDatabase()

		/// <summary>
		/// Called if database failure is detected.  Deletes the promotion database and creates a new one
		/// </summary>
		protected override void ResetDatabase()
		{
			// The order matters: deleting first means CreateDatabase builds a new file instead of
			// reopening the damaged one.
			DeleteDatabase();
			CreateDatabase();
		}

		#endregion

		#endregion
	}

    
}
