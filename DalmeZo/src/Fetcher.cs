/*
 * Custom Action for Fetching dependencies during install.
 * 
 * Custom Action Name: FetchDependencies
 * 
 * This custom action is responsible for fetching all required dependencies for install and configuration. Supports downloading from the
 * internet, or extracting from the installer's Binary table.
 * The target directory is taken from the `CyvazaPrerequisites` property, or a folder under the temp path when it is not set.
 */

namespace DalmeZo
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using LaunchControlProcess;
    using Microsoft.Deployment.WindowsInstaller;

    using Path = System.IO.Path;

    /// <summary>
    /// Collects dependency keys from the installer architecture and from which features are
    /// selected. It then fills each key from one of two sources: a matching row of the Binary
    /// table, which is extracted, or the file named by the key's _URL property, which is
    /// downloaded. Both kinds of file go into one prerequisites folder.
    /// </summary>
    public static class Fetcher
    {
        /// <summary>
        /// The steps run in a fixed order: build the key list, resolve keys against local and
        /// remote sources, prepare the folder, extract, then download. Download failures are only
        /// logged. Any other exception is reported and rethrown.
        /// </summary>
        [CustomAction]
        public static ActionResult FetchDependencies(Session session)
        {
            session.Log("Begin FetchDependencies");

            try
            {
                // ArrayLists for remote and local dependency keys.
                var dependencyKeys = new List<string>();

                // A missing or empty IS_X64 counts as "0", meaning 32-bit. A non-integer value
                // such as "yes" ends the action with Failure before any key is collected.
                int is64BitInstaller;
                if (!int.TryParse(string.IsNullOrEmpty(session["IS_X64"]) ? "0" : session["IS_X64"], out is64BitInstaller))
                {
                    session.Log("Cannot determine value of {0} property", "IS_X64");
                    return ActionResult.Failure;
                }

                var is64Bit = is64BitInstaller != 0;

                // All three helpers append to the same list. The server helper throws when neither
                // server property is "1", which takes the action into the catch block below.
                addCommonDependencyKeys(is64Bit, session, dependencyKeys);
                addServerDependencyKeys(is64Bit, session, dependencyKeys);
                addClientDependencyKeys(is64Bit, session, dependencyKeys);

                // Both calls return lazy iterators, so nothing runs until the loops below. The
                // local loop must run first because, while it is enumerated, it removes matched
                // keys from dependencyKeys. The remote pass, enumerated afterwards, then sees only
                // keys with no Binary row. Swapping the loops would change which source wins for a
                // key that has both.
                var localDependencyIds = findLocalDependencies(session, dependencyKeys);
                var remoteDependencies = findRemoteDependencies(session, dependencyKeys);

                var baseOutputDirectory = session["CyvazaPrerequisites"];
                // A blank or whitespace-only property falls back to a folder under the user's temp
                // path.
                baseOutputDirectory = string.IsNullOrWhiteSpace(baseOutputDirectory)
                                          ? Path.Combine(Path.GetTempPath(), "CyvazaPrerequisties")
                                          : baseOutputDirectory;

                if (!Directory.Exists(baseOutputDirectory))
                {
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(baseOutputDirectory);
                }

                // Enumerating here is what executes the Binary table query and removes the claimed
                // keys.
                foreach (var localDependencyId in localDependencyIds)
                {
                    extractDependency(session, localDependencyId, baseOutputDirectory, session.Log);
                }

                foreach (var remoteDependency in remoteDependencies)
                {
                    // session.Message is passed along so the download can drive the installer's
                    // progress bar and action text.
                    downloadDependency(remoteDependency, baseOutputDirectory, session.Log, session.Message);
                }

                session.Log("End FetchDependencies");

                return ActionResult.Success;
            }
            catch (Exception exception)
            {
                // Reporting is attempted first. Only a WebException from the report is swallowed;
                // any other exception it raises replaces the original one.
                try
                {
                    BugzScout.Send("Error fetching dependencies: " + exception.GetType().Name, exception, null);
                }
                catch (WebException ex)
                {
                    session.Log(string.Format("Error sending BugzScout report: {0}", ex));
                }

                session.Log(string.Format("Error fetching dependencies: {0}", exception));
                // A bare throw keeps the original stack trace. The installer sees the failure as
                // an exception rather than as an ActionResult.
                throw;
            }
        }

        /// <summary>
        /// Yields the names of the properties the fetch step reads for each expanded key. For
        /// example, an expanded key "SMO_X64" yields "SMO_X64_URL" and then "SMO_X64_HASH". The
        /// method is lazy, so ConstructKeys runs only when the result is enumerated.
        /// </summary>
        public static IEnumerable<string> ConstructFetchProperties(
            string keyBase,
            Func<string, string> propertyLookup,
            Action<string> log)
        {
            foreach (var key in DependencyKeys.ConstructKeys(keyBase, propertyLookup, log))
            {
                yield return key + "_URL";
                yield return key + "_HASH";
            }
        }

        /// <summary>
        /// Iterator that yields each Binary row name that is a case-insensitive prefix of at least
        /// one remaining key, and removes those keys as it goes. For example, row "SMO" claims
        /// "SMO_X64". A row named "SQL" would claim both "SQLNCLI10_X86" and "SQLSYSCLRTYPES_X86".
        /// The body runs only during enumeration.
        /// </summary>
        private static IEnumerable<string> findLocalDependencies(
            Session session,
            ICollection<string> dependencyKeys)
        {
            session.Log("Begin findLocalDependencies");
            var view = session.Database.OpenView("SELECT `Name` FROM `Binary`");

            if (view == null)
            {
                session.Log("Can't open view: SELECT `Name` FROM `Binary`");
                throw new InvalidOperationException("Cannot open view to binary table.");
            }

            try
            {
                view.Execute();
                foreach (var record in view)
                {
                    // Column 1 is Name, the only column the query selects.
                    var id = (string)record[1];

                    // see if there's a bundle with a matching id
                    var bundleKeys = dependencyKeys.Where(k => k.StartsWith(id, StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    if (!bundleKeys.Any())
                    {
                        continue;
                    }

                    // ToList has already copied the matches, so removing them from dependencyKeys
                    // does not disturb the query. The removed keys are never offered to
                    // findRemoteDependencies.
                    bundleKeys.ForEach(k => dependencyKeys.Remove(k));

                    yield return id;
                }
            }
            finally
            {
                // The finally block runs when enumeration finishes, and also when the consumer
                // disposes the iterator early, so the view is closed on both paths.
                view.Dispose();
            }

            // Logged only when enumeration reaches the end.
            session.Log("End findLocalDependencies");
        }

        /// <summary>
        /// Walks the keys from the end so that RemoveAt(i) shifts only entries already visited. For
        /// example, with ["A","B","C"], removing index 2 leaves indices 0 and 1 unchanged. The
        /// yields therefore come in reverse key order. Keys with a blank _URL stay in the list and
        /// produce nothing.
        /// </summary>
        private static IEnumerable<RemoteDependency> findRemoteDependencies(
            Session session,
            IList<string> dependencyKeys)
        {
            session.Log("Begin findRemoteDependencies");

            for (var i = dependencyKeys.Count - 1; i >= 0; --i)
            {
                var key = dependencyKeys[i];

                var uriValue = session[key + "_URL"];
                var hashValue = session[key + "_HASH"];
                var executableValue = session[key + "_EXEC"];

                if (string.IsNullOrWhiteSpace(uriValue))
                {
                    continue;
                }

                dependencyKeys.RemoveAt(i);
                // The Uri constructor throws for a value that is not an absolute URI. The _EXEC
                // property becomes the local file name, and RemoteDependency validates the hash
                // length and the URI path.
                yield return new RemoteDependency(new Uri(uriValue), hashValue, executableValue);
            }

            session.Log("End findRemoteDependencies");
        }

        private static void addCommonDependencyKeys(
            bool is64Bit,
            Session session,
            ICollection<string> dependencyKeys)
        {
            session.Log("Begin addCommonDependencyKeys");

            addSqlNativeClientKey(is64Bit, session, dependencyKeys);
            addSmoKey(is64Bit, dependencyKeys);
            addSqlSysClrTypesKey(is64Bit, dependencyKeys);

            session.Log("End addCommonDependencyKeys");
        }

        private static void addServerDependencyKeys(bool is64Bit, Session session, ICollection<string> dependencyKeys)
        {
            session.Log("Begin addServerDependencyKeys");
            // Only a request state of Local counts. Any other state, such as Absent, leaves the
            // list unchanged.
            var isServerInstalled = session.Features["Server"].RequestState == InstallState.Local;

            if (!isServerInstalled)
            {
                session.Log("isServerInstalled is false. End addServerDependencyKeys");
                return;
            }

            addSqlServerKey(is64Bit, session, dependencyKeys);
            addPowershellKey(session, dependencyKeys);

            session.Log("End addServerDependencyKeys");
        }

        private static void addSqlSysClrTypesKey(bool is64Bit, ICollection<string> dependencyKeys)
        {
            var key = "SQLSYSCLRTYPES";
            // For example, a 64-bit installer yields "SQLSYSCLRTYPES_X64".
            key += is64Bit ? "_X64" : "_X86";
            dependencyKeys.Add(key);
        }

        private static void addSmoKey(bool is64Bit, ICollection<string> dependencyKeys)
        {
            var key = "SMO";
            key += is64Bit ? "_X64" : "_X86";
            dependencyKeys.Add(key);
        }

        /// <summary>
        /// The NT version and bitness come from Properties.GetInstallVersionInfo, not from IS_X64.
        /// A version above 600 adds nothing. Version 600 on 64-bit yields "POWERSHELL_600_X64".
        /// Version 501 yields "POWERSHELL_501" with no architecture suffix, because the suffix is
        /// added only above 501.
        /// </summary>
        private static void addPowershellKey(Session session, ICollection<string> dependencyKeys)
        {
            session.Log("Begin addPowershellKey");
            var key = "POWERSHELL";
            int versionNt;
            int servicePack;
            bool is64bit;

            Properties.GetInstallVersionInfo(
                s => session[s],
                s => session.Log(s),
                out versionNt,
                out servicePack,
                out is64bit);

            if (versionNt > 600)
            {
                session.Log("Skipping Powershell dependency, since version is: {0}", versionNt);
                return;
            }

            key = key + "_" + versionNt;
            if (versionNt > 501)
            {
                key += is64bit ? "_X64" : "_X86";
            }

            session.Log("Adding dependency: {0}", key);
            dependencyKeys.Add(key);

            session.Log("End addPowershellKey");
        }

        /// <summary>
        /// An empty IS_SERVER_LOCALDB counts as "0" and selects SQLNCLI10. A value of "1" on 64-bit
        /// yields "SQLNCLI11_X64". A non-integer value is logged and no key is added, but the
        /// action continues.
        /// </summary>
        private static void addSqlNativeClientKey(bool is64Bit, Session session, ICollection<string> dependencyKeys)
        {
            session.Log("Begin addSqlNativeClientKey");
            var key = "SQLNCLI";

            int is2012;
            if (!int.TryParse(string.IsNullOrEmpty(session["IS_SERVER_LOCALDB"]) ? "0" : session["IS_SERVER_LOCALDB"], out is2012))
            {
                session.Log(
                    "ERROR: Cannot determine value of {0} property. Failed to add Sql native client key",
                    "IS_SERVER_LOCALDB");
                return;
            }

            var is2012Only = is2012 != 0;
            key += is2012Only ? "11" : "10";
            key += is64Bit ? "_X64" : "_X86";

            session.Log("Adding dependency: {0}", key);
            dependencyKeys.Add(key);

            session.Log("End addSqlNativeClientKey");
        }

        private static void addSqlServerKey(bool is64Bit, Session session, ICollection<string> dependencyKeys)
        {
            session.Log("Begin addSqlServerKey");

            var key = "";

            // Both properties are compared against the exact string "1". LocalDB wins when both
            // are "1", and when neither is "1" the method throws.
            if (session["IS_SERVER_LOCALDB"] == "1")
            {
                key = "LOCALDB";
            }
            else if (session["IS_SERVER_SQL2008"] == "1")
            {
                key = "SQL2008";
            }
            else
            {
                throw new InvalidOperationException("Missing a server specification property.");
            }

            key += is64Bit ? "_X64" : "_X86";

            session.Log("Adding dependency: {0}", key);
            dependencyKeys.Add(key);

            session.Log("End addSqlServerKey");
        }

        /// <summary>
        /// Adds its keys only when the Client feature is requested Local. These keys get no
        /// architecture suffix.
        /// </summary>
        private static void addClientDependencyKeys(bool is64Bit, Session session, ICollection<string> dependencyKeys)
        {
            session.Log("Begin addClientDependencyKeys");
            var isClientInstalled = session.Features["Client"].RequestState == InstallState.Local;

            if (!isClientInstalled)
            {
                return;
            }

            var clientDependencyKeys = new[] { "NOVAPDF", "CRYSTALREPORTS" };

            foreach (var key in clientDependencyKeys)
            {
                session.Log("Adding dependency: {0}", key);
                dependencyKeys.Add(key);
            }

            session.Log("End addClientDependencyKeys");
        }

        /// <summary>
        /// Looks up one Binary row by name and copies its Data stream to a file named by the
        /// tableId + "_EXEC" property. For example, row "SMO" reads property "SMO_EXEC".
        /// File.Create truncates any existing file. A missing view, record or stream is logged and
        /// raised as InvalidOperationException.
        /// </summary>
        private static void extractDependency(Session session, string tableId, string localTargetPath, Action<string> log)
        {
            using (var view = session.Database.OpenView("SELECT `Data` FROM `Binary` WHERE `Name` = ?"))
            {
                if (view == null)
                {
                    var message = string.Format("Can't open view on binary table for `{0}`", tableId);
                    log(message);
                    throw new InvalidOperationException(message);
                }

                using (var parameters = new Record(tableId))
                {
                    // The parameter record fills the ? placeholder and is disposed once Execute
                    // has run. Fetch then returns only the first matching row.
                    view.Execute(parameters);
                }

                using (var data = view.Fetch())
                {
                    if (data == null)
                    {
                        var message = string.Format("Can't fetch record for `{0}`", tableId);
                        log(message);
                        throw new InvalidOperationException(message);
                    }

                    using (var stream = data.GetStream(1))
                    {
                        if (stream == null)
                        {
                            var message = string.Format("Missing binary stream for `{0}`", tableId);
                            log(message);
                            throw new InvalidOperationException(message);
                        }

                        var extractedFilename = session[tableId + "_EXEC"];
                        var extractedFilePath = Path.Combine(localTargetPath, extractedFilename);
                        var extractedMessage = string.Format("File extracted: `{0}`", extractedFilePath);
                        session.Log(extractedMessage);

                        using (var outStream = File.Create(extractedFilePath))
                        {
                            stream.CopyTo(outStream);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Downloads one dependency into the target folder, or reuses a copy already there. No
        /// failure path throws to the caller: each one logs and returns, and a failed or mismatched
        /// download deletes its file.
        /// </summary>
        private static void downloadDependency(
            RemoteDependency dependency,
            string localTargetPath,
            Action<string> log,
            Func<InstallMessage, Record, MessageResult> message)
        {
            var localFilename = dependency.Filename;
            var localFilePath = Path.Combine(localTargetPath, localFilename);

            // The download is skipped only when a hash is present and the existing file's SHA-1
            // matches it, compared case-insensitively. Without a hash, the file is downloaded
            // every time.
            if (dependency.IsHashPresent && File.Exists(localFilePath) && string.Equals(hashFile(localFilePath), dependency.Hash, StringComparison.OrdinalIgnoreCase))
            {
                log(string.Format("Local copy of {0} found with matching file signature; skipping download.", localFilePath));
                return;
            }

            log(string.Format("Continuing to download {0} to {1}.", dependency.Uri, localFilePath));

            // When no network connection is reported, the method logs and returns without
            // downloading.
            var networkIsAvailable = NetworkInterface.GetIsNetworkAvailable();
            if (networkIsAvailable)
            {
                // Async operation maintains progress bar and allows throwing custom progress message.
                var client = new WebClient();
                ProgressDisplay.StartActionProgress(
                    "dependencyDownload",
                    string.Format("Downloading dependency: {0}...", localFilename),
                    "[1]",
                    message);

                // A total of 100 ticks lets each percentage step map one-to-one onto a progress
                // tick.
                ProgressDisplay.SetTotalExpectedTicks(100, ProgressBarDirection.LeftToRight, ProgressExecutionState.Executing,
                                                      message);

                // The completion handler sets the event and writes failed. The code after the wait
                // loop reads failed.
                var wait = new ManualResetEventSlim(false);
                var failed = false;

                client.DownloadFileCompleted += (sender, args) =>
                    {
                        if (args.Error != null || args.Cancelled)
                        {
                            failed = true;
                            log(string.Format("Download of {0} failed! {1}", dependency.Uri,
                                              args.Error != null ? args.Error.Message : "The download was cancelled."));
                        }
                        else
                        {
                            log(string.Format("Download of {0} complete; continuing dependency install.", dependency.Uri));
                        }

                        wait.Set();
                    };

                var lastPercentage = 0;
                client.DownloadProgressChanged += (sender, args) =>
                    {
                        var currentPercentage = args.ProgressPercentage;
                        // For example, progress of 10 and then 35 increments the bar by 25.
                        // Repeated or lower percentages are ignored, so at most 100 ticks are
                        // added in total.
                        var progressDelta = currentPercentage - lastPercentage;
                        if (progressDelta <= 0)
                        {
                            return;
                        }

                        var progressText = string.Format(
                            "Download of {0} progressed: {1:P0} complete, {2} bytes downloaded.",
                            dependency.Uri,
                            (currentPercentage / 100.0),
                            args.BytesReceived);

                        log(progressText);

                        ProgressDisplay.IncrementBy(progressDelta, message);
                        lastPercentage = currentPercentage;
                    };

                try
                {
                    // DownloadFileAsync returns at once; the outcome arrives through
                    // DownloadFileCompleted.
                    client.DownloadFileAsync(dependency.Uri, localFilePath);
                }
                catch (WebException exception)
                {
                    var errorMessage = string.Format("Download of {0} failed! {1}", dependency.Uri, exception.Message);
                    log(errorMessage);
                }

                // process download intermittently while waiting for file downloads.
                while (!wait.Wait(2 * 1000) && client.IsBusy)
                {
                    // Each pass waits up to two seconds. The loop ends once the completion handler
                    // sets the event or the client is no longer busy.
                    log("Waiting for download...");
                }

                if (failed)
                {
                    // Removes the partial file so the next run does not mistake it for a finished
                    // download.
                    File.Delete(localFilePath);
                    return;
                }

                // Without an expected hash, the downloaded file is kept as is.
                if (dependency.IsHashPresent)
                {
                    // If the computed hash doesn't match our expected hash, fail out.
                    var downloadedDependencyHash = hashFile(localFilePath);
                    if (!string.Equals(downloadedDependencyHash, dependency.Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        log("Error: The downloaded file is incomplete. Please try downloading again.");
                        File.Delete(localFilePath);
                        return;
                    }
                }
            }
            else
            {
                log("Internet Error: you are not connected to the internet. Please connect to download.");
                return;
            }
        }

        /// <summary>
        /// Computes the file's SHA-1 and writes each byte as two uppercase hex digits. For example,
        /// byte 0x0A becomes "0A". The 20 bytes give 40 characters, the length RemoteDependency
        /// requires.
        /// </summary>
        private static string hashFile(string localFilePath)
        {
            using (var sha1 = new SHA1Managed())
            using (var fileStream = File.OpenRead(localFilePath))
            {
                var hashValueAsArray = sha1.ComputeHash(fileStream);

                var downloadedDependencyHashBuilder = new StringBuilder(hashValueAsArray.Length * 2);

                // ReSharper disable LoopCanBeConvertedToQuery
                foreach (var hashByte in hashValueAsArray)
                {
                    downloadedDependencyHashBuilder.AppendFormat("{0:X2}", hashByte);
                }

                // ReSharper restore LoopCanBeConvertedToQuery
                return downloadedDependencyHashBuilder.ToString();
            }
        }

        /// <summary>
        /// Holds the URI, the optional hash and the local file name taken from the key's _EXEC
        /// property.
        /// </summary>
        private class RemoteDependency
        {
            public RemoteDependency(Uri uri, string hash, string localFilename)
            {
                if (uri == null)
                {
                    throw new ArgumentNullException("uri");
                }
                // An empty hash is accepted and stored as null. A non-empty hash must be exactly
                // 40 characters; its characters are not checked.
                if (!string.IsNullOrEmpty(hash) && (hash.Length != 40))
                {
                    throw new ArgumentException(
                        "Parameter, if present, must be a 40 character hex encoded SHA1 string.",
                        "hash");
                }

                Uri = uri;
                Hash = string.IsNullOrEmpty(hash) ? null : hash;

                var lastSegment =
                // ReSharper disable once ImplicitlyCapturedClosure
                    uri.Segments.Select(Path.GetFileName).FirstOrDefault(segment => !string.IsNullOrEmpty(segment));

                if (string.IsNullOrWhiteSpace(lastSegment))
                {
                    var message = string.Format("URL for dependency is invalid: `{0}`", uri);
                    throw new InvalidOperationException(message);
                }

                // The file name comes from the _EXEC value, not from the URI.
                Filename = localFilename;
            }

            public Uri Uri
            {
                get;
                private set;
            }

            public string Hash
            {
                get;
                private set;
            }

            public string Filename
            {
                get;
                private set;
            }

            /// <summary>
            /// When this is false, both the skip-if-present check and the check after download are
            /// bypassed.
            /// </summary>
            public bool IsHashPresent
            {
                get
                {
                    return (Hash != null);
                }
            }
        }
    }
}
