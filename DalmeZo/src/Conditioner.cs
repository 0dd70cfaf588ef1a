/*
 * Fills the installer properties that conditions read with "1"/"0" flags: OS bitness, the
 * IS_SERVER_LOCALDB versus IS_SERVER_SQL2008 choice, and whether LocalDB and three other
 * prerequisite products are already installed. SetConditionProperties runs each check once. Any
 * flag that already holds a non-empty value is left as it is, so values supplied earlier in the
 * install win. The product checks share findInstalledProducts, which matches installed product
 * codes against fixed GUID lists. Two of those checks pick their list from IS_X64, so the CPU
 * check must run first. SwitchToSql2008 forces the server choice and clears two product flags so
 * those checks run again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;

namespace DalmeZo
{
   /// <summary>
   /// Methods for working with property values that control conditional
   /// installation actions.
   /// </summary>
   public class Conditioner
   {
      /// <summary>
      /// Set all the necessary properties used in Wix conditionals.
      /// </summary>
      /// <param name="session">Installer session.</param>
      /// <returns> This function returns
      /// <see cref="Microsoft.Deployment.WindowsInstaller.ActionResult.Success">ActionResult.Successful
      /// when it is successful.</see> </returns>
      /// <exception cref="System.InvalidOperationException"> Thrown when an invalid state is found.</exception>
      [CustomAction]
      public static ActionResult SetConditionProperties(Session session)
      {
         // Wraps the live session so the worker methods read and write properties through
         // IActionExecContext instead of the session itself.
         SessionActionExecContext context = new SessionActionExecContext(session);
         // An InvalidOperationException from dbCondition propagates out of the custom action;
         // otherwise Success is returned whatever flags were set.
         doSetConditionProperties(context);
         return ActionResult.Success;
      }

      [CustomAction]
      public static ActionResult SwitchToSql2008(Session session)
      {
         SessionActionExecContext context = new SessionActionExecContext(session);
         doSwitchToSql2008(context);
         return ActionResult.Success;
      }

      private static void doSetConditionProperties(IActionExecContext context)
      {
         context.Log("Begin SetConditionProperties");

         // Must stay first: sqlSysClrTypesConditions and smoConditions pick their product-code
         // list from IS_X64, and an unset IS_X64 would select the x86 list.
         cpuCondition(context);
         // Throws when only one of IS_SERVER_LOCALDB and IS_SERVER_SQL2008 is preset, which stops
         // all the checks after it.
         dbCondition(context);

         localDbConditions(context);
         sqlSysClrTypesConditions(context);
         sqlNativeClientConditions(context);
         smoConditions(context);

         context.Log("End SetConditionProperties");
      }

      private static void doSwitchToSql2008(IActionExecContext context)
      {
         context.Log("Switching to install SQL 2008, regardless of LocalDB setting.");
         // Overrides whatever dbCondition chose; the two server flags are always written as an
         // opposite pair.
         context["IS_SERVER_LOCALDB"] = "0";
         context["IS_SERVER_SQL2008"] = "1";

         // Clearing the flag gets past the skip-if-set guard, so the check below searches the
         // installed products again instead of keeping the earlier result. IS_SMO_INSTALLED and
         // IS_LOCALDB_INSTALLED are not reset here.
         context["IS_SQLSYSCLRTYPES_INSTALLED"] = string.Empty;
         sqlSysClrTypesConditions(context);
         context["IS_SQLNATIVECLIENT_INSTALLED"] = string.Empty;
         sqlNativeClientConditions(context);
      }

      private static void sqlSysClrTypesConditions(IActionExecContext context)
      {
         context.Log("Setting SQL Sys CLR Types conditions");

         // A preset value of any kind, even one other than "1" or "0", is kept and detection is
         // skipped.
         if (!string.IsNullOrEmpty(context["IS_SQLSYSCLRTYPES_INSTALLED"]))
         {
            context.Log("{0} set; skipping...", "IS_SQLSYSCLRTYPES_INSTALLED");
            return;
         }

         var x64ProductCodes = new[]
         {
            new Guid("{F1949145-EB64-4DE7-9D81-E6D27937146C}")
         };

         var x86ProductCodes = new[]
         {
            new Guid("{E2082604-4BA5-44BB-BBFB-AF0F3CB8C6AB}")
         };

         // Only the exact value "1" selects the x64 list; "0", empty or anything else falls back
         // to x86.
         var productCodes = context["IS_X64"] == "1"
            ? x64ProductCodes
            : x86ProductCodes;

         // ToList runs the lazy search once, so the Any check and the logging loop below don't
         // each walk all installed products again.
         var installedProducts = findInstalledProducts(context, productCodes).ToList();
         var resultsFound = installedProducts.Any();
         context.Log("SQL Sys CLR Types found:");
         if (resultsFound)
         {
            foreach (var installedProduct in installedProducts)
            {
               context.Log("\t{0}: {1}", installedProduct.Item1, installedProduct.Item2);
            }
         }
         else
         {
            context.Log("\tNo SQL Sys CLR Types product found.");
         }
         
         // "1" when at least one listed product code was found among the installed products,
         // otherwise "0".
         if (resultsFound)
         {
            context["IS_SQLSYSCLRTYPES_INSTALLED"] = "1";
         }
         else
         {
            context["IS_SQLSYSCLRTYPES_INSTALLED"] = "0";
         }
      }

      private static void sqlNativeClientConditions(IActionExecContext context)
      {
         context.Log("Setting SQL Native Client conditions");

         if (!string.IsNullOrEmpty(context["IS_SQLNATIVECLIENT_INSTALLED"]))
         {
             context.Log("{0} set; skipping...", "IS_SQLNATIVECLIENT_INSTALLED");
            return;
         }

         // Unlike the other product checks, one code list serves both bitnesses, so IS_X64 is not
         // consulted.
         var productCodes = new[]
         {
            new Guid("{49D665A2-4C2A-476E-9AB8-FCC425F526FC}")
         };

         var installedProducts = findInstalledProducts(context, productCodes).ToList();
         var resultsFound = installedProducts.Any();
         context.Log("SQL Native Client found:");
         if (resultsFound)
         {
            foreach (var installedProduct in installedProducts)
            {
               context.Log("\t{0}: {1}", installedProduct.Item1, installedProduct.Item2);
            }
         }
         else
         {
            context.Log("\tNo SQL Native Client product found.");
         }

         if (resultsFound)
         {
            context["IS_SQLNATIVECLIENT_INSTALLED"] = "1";
         }
         else
         {
            context["IS_SQLNATIVECLIENT_INSTALLED"] = "0";
         }
      }

      private static void smoConditions(IActionExecContext context)
      {
         context.Log("Setting SMO conditions");

         if (!string.IsNullOrEmpty(context["IS_SMO_INSTALLED"]))
         {
            context.Log("{0} set; skipping...", "IS_SMO_INSTALLED");
            return;
         }

         var x64ProductCodes = new[]
         {
            new Guid("{FA0A244E-F3C2-4589-B42A-3D522DE79A42}")
         };
 
         var x86ProductCodes = new[]
         {
            new Guid("{DA1C1761-5F4F-4332-AB9D-29EDF3F8EA0A}")
         };

         var productCodes = context["IS_X64"] == "1"
            ? x64ProductCodes
            : x86ProductCodes;

         var installedProducts = findInstalledProducts(context, productCodes).ToList();
         var resultsFound = installedProducts.Any();
         context.Log("SQL SMO found:");
         if (resultsFound)
         {
            foreach (var installedProduct in installedProducts)
            {
               context.Log("\t{0}: {1}", installedProduct.Item1, installedProduct.Item2);
            }
         }
         else
         {
            context.Log("\tNo SQL SMO product found.");
         }

         if (resultsFound)
         {
            context["IS_SMO_INSTALLED"] = "1";
         }
         else
         {
            context["IS_SMO_INSTALLED"] = "0";
         }
      }

      private static void localDbConditions(IActionExecContext context)
      {
         context.Log("Setting LocalDB conditions");

         if (!string.IsNullOrEmpty(context["IS_LOCALDB_INSTALLED"]))
         {
            context.Log("{0} set; skipping...", "IS_LOCALDB_INSTALLED");
            return;
         }

         // Written as "0" up front so that every early return below leaves a defined answer.
         context["IS_LOCALDB_INSTALLED"] = "0";

         // The x64 version property is read first; the x86 one is consulted only when the x64 one
         // is exactly "0".
         var versionString = context["INSTALLED_LOCALDB_X64_VERSION"];
         if (versionString == "0")
         {
            versionString = context["INSTALLED_LOCALDB_X86_VERSION"];
         }

         // "0" in both properties means no LocalDB. A value that is neither "0" nor a version
         // string, including an empty one, goes on to TryParse, fails there and is only logged.
         if (versionString == "0")
         {
            return;
         }

         string message;
         Version version;
         if (!Version.TryParse (versionString, out version))
         {
            message = string.Format("Cannot parse version of discovered LocalDb install: {0}", versionString);
            context.Log(message);
            return;
         }

         // Only major version 11 counts: "11.0.2100.60" sets "1", while "12.0" or "10.50" leaves
         // "0".
         if (version.Major == 11
            && version.Minor >= 0)
         {
            context["IS_LOCALDB_INSTALLED"] = "1";
         }
      }

      private static void cpuCondition(IActionExecContext context)
      {
         context.Log("Setting CPU conditions");

         // A preset IS_X64 is kept, so the detected bitness can be overridden.
         if (!string.IsNullOrEmpty(context["IS_X64"]))
         {
            context.Log("{0} set to `{1}`; skipping...", "IS_X64", context["IS_X64"]);
            return;
         }

         // Reports the bitness of the OS rather than of the running process, so a 32-bit process
         // on a 64-bit OS still gets "1".
         if (Environment.Is64BitOperatingSystem)
         {
             context["IS_X64"] = "1";
         }
         else
         {
             context["IS_X64"] = "0";
         }
      }

      private static void dbCondition(IActionExecContext context)
      {
         context.Log("Setting DB conditions");

         // If both flags are preset they are kept; if only one is preset the method throws; if
         // neither is set, the OS version below decides.
         if (!string.IsNullOrEmpty(context["IS_SERVER_LOCALDB"])
            && !string.IsNullOrEmpty(context["IS_SERVER_SQL2008"]))
         {
            context.Log("{0} and {1} set; skipping...", "IS_SERVER_LOCALDB", "IS_SERVER_SQL2008");
            return;
         }

         if (!string.IsNullOrEmpty(context["IS_SERVER_LOCALDB"])
            || !string.IsNullOrEmpty(context["IS_SERVER_SQL2008"]))
         {
            var message = string.Format("Either {0} or {1} is not set, when both must be set or unset.", "IS_SERVER_SQL2008", "IS_SERVER_LOCALDB");
            throw new InvalidOperationException(message);
         }

         int versionNt;
         int servicePack;
         bool is64BitOs;
         // Reads the OS version numbers through the context's property lookup; is64BitOs is not
         // used here.
         Properties.GetInstallVersionInfo(
            key => context[key],
            context.Log,
            out versionNt,
            out servicePack,
            out is64BitOs);

         // && binds tighter than ||, so this means versionNt >= 601, or versionNt exactly 600 with
         // service pack 2 or later. Example: 600 with SP1 gives the SQL2008 flags, while 600 with
         // SP2, or 601, gives the LocalDB flags.
         if (versionNt >= 601 || versionNt == 600 && servicePack >= 2)
         {
            context["IS_SERVER_LOCALDB"] = "1";
            context["IS_SERVER_SQL2008"] = "0";
         }
         else
         {
            context["IS_SERVER_LOCALDB"] = "0";
            context["IS_SERVER_SQL2008"] = "1";
         }
      }

      /// <summary>
      /// This is an iterator, so nothing runs until the caller enumerates, and each enumeration
      /// walks all installed products again. A null code list becomes an empty set, so nothing
      /// matches, and duplicate codes collapse in the HashSet. Each match yields (product name,
      /// product version, product code).
      /// </summary>
      private static IEnumerable<Tuple<string, Version, Guid>> findInstalledProducts(IActionExecContext context, params Guid[] productCodes)
      {
         var requested = new HashSet<Guid>(productCodes ?? new Guid[0]);
         foreach (var p in ProductInstallation.AllProducts)
         {
            Guid productCode;
            // A product whose code is not a valid GUID is logged and skipped, and the search goes
            // on.
            if (!Guid.TryParse(p.ProductCode, out productCode))
            {
               context.Log("Failed to parse invalid product code: {0}", p.ProductCode);
               continue;
            }

            if (!requested.Contains(productCode))
            {
               continue;
            }
            yield return Tuple.Create(p.ProductName, p.ProductVersion, productCode);
         }
      }
   }
}
