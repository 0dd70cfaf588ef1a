/*
 * Builds candidate property-name keys for prerequisite dependencies. KeyBases lists the eight base
 * names in a fixed order. ConstructKeys expands one base with the OS version number and with
 * architecture suffixes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Deployment.WindowsInstaller;

namespace DalmeZo
{
   public static class DependencyKeys
   {
      public const string LocalDb = "LOCALDB";
      public const string Sql2008 = "SQL2008";
      public const string SqlNativeClient = "SQLNCLI";
      public const string Powershell = "POWERSHELL";
      public const string SqlSystemClrTypes = "SQLSYSCLRTYPES";
      public const string SqlManagementObjects = "SMO";
      public const string NovaPdf = "NOVAPDF";
      public const string Crystal = "CRYSTALREPORTS";

      public static IEnumerable<string> KeyBases
      {
         get
         {
            yield return LocalDb;
            yield return Sql2008;
            yield return SqlNativeClient;
            yield return Powershell;
            yield return SqlSystemClrTypes;
            yield return SqlManagementObjects;
            yield return NovaPdf;
            yield return Crystal;
         }
      }

      /// <summary>
      /// This is an iterator, so GetInstallVersionInfo runs only when enumeration starts. Example:
      /// base SMO with versionNt 601 on a 64-bit OS yields SMO, SMO_601, SMO_X64, SMO_601_X64,
      /// SMO_X86, SMO_601_X86. On a 32-bit OS the two X64 keys are absent.
      /// </summary>
      public static IEnumerable<string> ConstructKeys(string keyBase, Func<string, string> propertyLookup,
         Action<string> log)
      {
         int versionNt;
         int servicePack;
         bool is64BitOs;

         Properties.GetInstallVersionInfo(propertyLookup, log, out versionNt, out servicePack, out is64BitOs);

         // Check a 64-bit version only if we are on 64-bit OS.
         var architectures = new List<string> {"_X86"};
         // _X64 is inserted ahead of _X86, so the 64-bit keys come out first.
         if (is64BitOs)
            architectures.Insert(0, "_X64");

         yield return keyBase;
         yield return keyBase + "_" + versionNt;
         foreach (var architecture in architectures)
         {
            yield return keyBase + architecture;
            yield return keyBase + "_" + versionNt + architecture;
         }
      }
   }
}
