/*
 * Checks that msiremove deletes only the uninstall entries whose DisplayName is exactly Brarodex.
 * The registry is written and read in throwaway application domains. The id passes in, and the
 * result comes out, through the domain's data slots.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Brarodex.Tests
{
	public class MsiRemoveTests
	{
		const string UninstallPath = "SOFTWARE\\MICROSOFT\\Windows\\CurrentVersion\\Uninstall";

		// Mono's registry keeps keys cached in each application domain: each step runs in a new one,
		// so it sees what the other process wrote.
		static object InNewDomain (CrossAppDomainDelegate action, string id)
		{
			AppDomainSetup setup = new AppDomainSetup ();
			setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
			// The new domain shares the test's base directory, so it can load the test assembly to
			// run the callback.
			AppDomain domain = AppDomain.CreateDomain ("registry-" + id, null, setup);
			try {
				domain.SetData ("id", id);
				domain.DoCallBack (action);
				// Gives null for a step that sets no result, as CreateEntries does.
				return domain.GetData ("result");
			} finally {
				AppDomain.Unload (domain);
			}
		}

		static void CreateEntries ()
		{
			string id = (string) AppDomain.CurrentDomain.GetData ("id");
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey (UninstallPath)) {
				// Only the first entry matches exactly. The others differ in case, have a longer
				// name, or have no DisplayName, and the id suffix keeps runs apart.
				key.CreateSubKey ("exact" + id).SetValue ("DisplayName", "Brarodex");
				key.CreateSubKey ("cased" + id).SetValue ("DisplayName", "brarodex");
				key.CreateSubKey ("other" + id).SetValue ("DisplayName", "Brarodex Tools");
				key.CreateSubKey ("noname" + id).SetValue ("Publisher", "Brarodex");
				key.Flush ();
			}
		}

		static void ListAndRemoveEntries ()
		{
			string id = (string) AppDomain.CurrentDomain.GetData ("id");
			string left = "";
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey (UninstallPath, true)) {
				foreach (string name in new string[] { "exact", "cased", "other", "noname" }) {
					if (key.OpenSubKey (name + id) != null) {
						left += name + " ";
						// Whatever is left is also deleted, so the registry is left empty of the
						// test's keys.
						key.DeleteSubKeyTree (name + id);
					}
				}
				key.Flush ();
			}
			AppDomain.CurrentDomain.SetData ("result", left.Trim ());
		}

		[Fact]
		public void RemovesOnlyEntriesNamedExactlyBrarodex ()
		{
			string id = Guid.NewGuid ().ToString ("N");
			InNewDomain (CreateEntries, id);

			Assert.Equal (0, Run.Program (Path.Combine (Run.Bin, "msiremove", "msiremove.exe"), ""));

			// Only the exact entry may be gone.
			Assert.Equal ("cased other noname", InNewDomain (ListAndRemoveEntries, id));
		}
	}
}
