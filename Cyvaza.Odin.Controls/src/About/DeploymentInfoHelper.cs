/*
 * Reads the linker timestamp from a PE file's COFF header as seconds since the Unix epoch and
 * returns it shifted to the Pacific time offset in effect at that moment.
 */
using System;
using System.IO;
using System.Linq;
using Cyvaza.Core.Extensions;

namespace Cyvaza.Odin.Controls.About
{
	public static class DeploymentInfoHelper
	{
		public static DateTimeOffset RetrieveLinkerTimestamp(string peFile)
		{
			if (peFile == null)
			{
				throw new ArgumentNullException("peFile");
			}

			var startOfEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

			if (!File.Exists(peFile))
			{
				throw new ArgumentException("File {0} does not exist.".ToFormat(peFile));
			}

			const int peHeaderOffset = 60;
			const int linkerTimestampOffset = 8;
			using (var stream = File.OpenRead(peFile))
			{
				var buffer = new byte[4096];
				stream.Read(buffer, 0, buffer.Length);
				// Offset 60 holds the file position of the PE signature; the timestamp sits 8
				// bytes past it, after the 4-byte signature, 2-byte machine and 2-byte section
				// count.
				var peHeaderPosition = BitConverter.ToInt32(buffer, peHeaderOffset);
				var secondsSince = BitConverter.ToInt32(buffer, peHeaderPosition + linkerTimestampOffset);
				DateTimeOffset utcTime = startOfEpoch.AddSeconds(secondsSince);

				// Default deployment time to Pacific Standard Time (Windows id, or the IANA id elsewhere)
				TimeZoneInfo tzi = TimeZoneInfo.GetSystemTimeZones().First(z => z.Id == "Pacific Standard Time" || z.Id == "America/Los_Angeles");
				// The offset is looked up for this instant so daylight saving applies: a July
				// build gets -7 hours, a January build -8.
				TimeSpan utcOffset = tzi.GetUtcOffset(utcTime);
				utcTime = utcTime.ToOffset(utcOffset);

				return utcTime;
			}
		}
	}
}
