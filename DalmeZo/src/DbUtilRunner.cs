/*
 * Runs an external database utility, whose path comes from DBUTIL_EXEC, for three steps: backup,
 * structure update and attach. Each public action wraps CustomActionData in a read-only
 * DictionaryActionExecContext. Its worker builds a command line with every value passed through
 * quoteArgument, starts the process and waits for it. Exit code 0 maps to Success and any other
 * code to Failure. Missing keys read as empty strings, which drops the optional /attachdbfilename
 * argument. A failure to start the process is logged and rethrown.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Microsoft.Deployment.WindowsInstaller;

namespace DalmeZo
{
   /// <summary>
   /// Methods related to running the DbUtil executable.
   /// </summary>
   public static class DbUtilRunner
   {
      /// <summary>
      /// Creates database backup.
      /// </summary>
      /// <param name="session">Installation session.</param>
      [CustomAction]
      public static ActionResult Backup(Session session)
      {
         // All values are read from CustomActionData rather than from session properties; a key
         // absent there reads as an empty string.
         IActionExecContext context
            = new DictionaryActionExecContext(session.CustomActionData, session.Log);
         return doBackup(context);
      }

      /// <summary>
      /// Runs an update of the database.
      /// </summary>
      /// <param name="session">Installation session.</param>
      [CustomAction]
      public static ActionResult Update(Session session)
      {
         // Unlike Backup and Attach, Update fails early without starting the tool when the session
         // is closed or carries no custom action data.
         if (session.IsClosed
            || session.CustomActionData == null
            || !session.CustomActionData.Any())
         {
            return ActionResult.Failure;
         }

         IActionExecContext context
            = new DictionaryActionExecContext(session.CustomActionData, session.Log);
         return doUpdate(context);
      }

      /// <summary>
      /// Executes a database attach after update.
      /// </summary>
      /// <param name="session">Installation session.</param>
      [CustomAction]
      public static ActionResult Attach(Session session)
      {
         IActionExecContext context
            = new DictionaryActionExecContext(session.CustomActionData, session.Log);
         return doAttach(context);
      }

      private static ActionResult doBackup(IActionExecContext context)
      {
         var dbutil = context["DBUTIL_EXEC"];
         var dbBackupFile = context["DBBACKUPFILE"];
         var dbName = context["DATABASENAME"];
         var dbAttachFile = context["ATTACHDBFILENAME"];
         var dbServer = context["SERVERNAME"];

         // Example: server (local), database Main and backup C:\Bak\db.bak give /server "(local)"
         // /database "Main" /backup "C:\Bak\db.bak".
         var backupArgs = string.Format("/server {0} /database {1} /backup {2}", quoteArgument(dbServer),
            quoteArgument(dbName), quoteArgument(dbBackupFile));
         if (!string.IsNullOrEmpty(dbAttachFile))
         {
            backupArgs = string.Format("{0} /attachdbfilename {1}", backupArgs, quoteArgument(dbAttachFile));
         }

         context.Log("DoDatabaseBackup Args: {0}", backupArgs);

         var exitCode = 0;
         try
         {
            // Blocks until the tool exits; the using statement disposes the process object after
            // the exit code is read.
            using (var process = Process.Start(dbutil, backupArgs))
            {
               process.WaitForExit();
               exitCode = process.ExitCode;
            }
         }
         catch (Exception ex)
         {
            // Logs the full exception and rethrows it unchanged, so the installer gets the
            // exception rather than a Failure result.
            context.Log("Error running dbutil: {0}", ex.ToString());
            throw;
         }

         context.Log("dbutil /backup exited with code: {0}", exitCode);
         return exitCode == 0 ? ActionResult.Success : ActionResult.Failure;
      }

      private static ActionResult doUpdate(IActionExecContext context)
      {
         // Settings from installer
         var dbutil = context["DBUTIL_EXEC"];
         var dbName = context["DATABASENAME"];
         var scriptFolder = context["SCRIPTSFOLDER"];
         // Trailing backslashes are removed before quoting, e.g. C:\Scripts\ becomes C:\Scripts.
         scriptFolder = scriptFolder.TrimEnd(new[] {'\\'});
         var dbStructVer = context["STRUCTUREVERSION"];
         var dbAttachFile = context["ATTACHDBFILENAME"];
         var dbServer = context["SERVERNAME"];

         var updateArgs = string.Format("/server {0} /database {1} /updateStructure {2} /target {3}",
            quoteArgument(dbServer), quoteArgument(dbName), quoteArgument(scriptFolder), quoteArgument(dbStructVer));
         if (!string.IsNullOrEmpty(dbAttachFile))
         {
            updateArgs = string.Format("{0} /attachdbfilename {1}", updateArgs, quoteArgument(dbAttachFile));
         }

         context.Log("DoDatabaseUpdate Args: {0}", updateArgs);

         var exitCode = 0;
         try
         {
            using (var process = Process.Start(dbutil, updateArgs))
            {
               process.WaitForExit();
               exitCode = process.ExitCode;
            }
         }
         catch (Exception ex)
         {
            context.Log("Error running dbutil: {0}", ex.ToString());
            throw;
         }

         context.Log("dbutil /updateStructure exited with code: {0}", exitCode);
         return exitCode == 0 ? ActionResult.Success : ActionResult.Failure;
      }

      private static ActionResult doAttach(IActionExecContext context)
      {
         // Settings from installer
         var dbutil = context["DBUTIL_EXEC"];
         var dbName = context["DATABASENAME"];
         var dbFile = context["DATABASEFILE"];

         // Attach reads DATABASEFILE, passes no server and, unlike the other two steps, does not
         // log its arguments.
         var attachArgs = string.Format("/attach {0} /database {1}", quoteArgument(dbFile), quoteArgument(dbName));

         var exitCode = 0;
         try
         {
            using (var process = Process.Start(dbutil, attachArgs))
            {
               process.WaitForExit();
               exitCode = process.ExitCode;
            }
         }
         catch (Exception ex)
         {
            context.Log("Error running dbutil: {0}", ex.ToString());
            throw;
         }

         context.Log("dbutil /attach exited with code: {0}", exitCode);
         return exitCode == 0 ? ActionResult.Success : ActionResult.Failure;
      }

      /// <summary>
      /// Quotes one argument so that standard Windows command-line parsing hands it back unchanged.
      /// Backslashes stay literal unless they come before a quote: before an embedded quote they
      /// are doubled plus one, and before the closing quote they are doubled. Examples: C:\dir\
      /// becomes "C:\dir\\" and a\"b becomes "a\\\"b". Null or empty input gives "".
      /// </summary>
      private static string quoteArgument(string value)
      {
         var result = new StringBuilder("\"");
         var backslashes = 0;
         // backslashes counts a pending run not yet written, because how many to emit depends on
         // the character that follows.
         foreach (var c in value ?? string.Empty)
         {
            if (c == '\\')
            {
               backslashes++;
               continue;
            }
            // Example: a run of 2 followed by a quote emits 5 backslashes and then the quote;
            // followed by any other character, it emits just the 2.
            result.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            result.Append(c);
         }
         result.Append('\\', backslashes * 2);
         result.Append('"');
         return result.ToString();
      }
   }
}
