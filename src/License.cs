/*
 * Allows the library to be used only after a native licence check, and runs that check only when a
 * development environment appears to be installed on the machine. Verify looks for a non-empty
 * InstallDir value under any of three registry keys; when none has one, it returns at once.
 * Otherwise it calls the native function and turns a non-zero result, or any failure to call it,
 * into one exception.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace JalmeLia
{
	/// <summary>
	/// Summary description for License.
	/// </summary>
	/// 

	internal class License
	{
		
		[DllImport("DyCommon.dll")]
		private static extern int CheckLicenseInfo (EAppEdition ed);

		/// <summary>
		/// The assert lets callers without unmanaged-code permission still reach the native call.
		/// </summary>
		[System.Security.Permissions.SecurityPermission(
         System.Security.Permissions.SecurityAction.Assert, UnmanagedCode=true)]
        public static void Verify() 
		{			
			if(CheckEnvirnment() == false)
				return;

			try
			{				
				if (CheckLicenseInfo(EAppEdition.eEdDotNet) != 0) 
				{
					throw new System.Exception("This machine does not have a TierDeveloper Developer-Licence.\nPlease contact support@vendor.example for further information.");
				}
			}
			catch(System.Exception)
			{
				throw new System.Exception("This machine does not have a TierDeveloper Developer-Licence.\nPlease contact support@vendor.example for further information.");
			}
		}

		private static bool CheckEnvirnment() 
		{
			RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\7.0");
			if (rk != null)
			{
				if(rk.GetValue("InstallDir", "").ToString().Length != 0)
					return true;
			}
			rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\7.1");
			if (rk != null)
			{
				if(rk.GetValue("InstallDir", "").ToString().Length != 0)
					return true;
			}
			rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\8.0");
			if (rk != null)
			{
				if(rk.GetValue("InstallDir", "").ToString().Length != 0)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Members must keep their declared order because the value reaches native code as its
		/// position number.
		/// </summary>
		private enum EAppEdition
		{
			eEdWindows,
			eEdJava,
			eEdJ2EE,
			eEdDotNet,
			eEdWebLogic,
			eEdWebSphere,
			eEdIplanet,
			eEdJBoss,
			eEdVBNetSql,
			eEdCSNetSql,
			eEdOracle9iAS,
			eEdSunOne
		}
	}
}
