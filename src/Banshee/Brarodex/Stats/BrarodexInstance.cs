/*
 * Describes this installation for the statistics server. Hardware and OS details come from WMI
 * queries, the signup version from installed version files, and an email and subscription flag
 * from the current user's registry. UpdateParams gathers all of these. Values that cannot be read
 * fall back to an empty string, 0 or "-".
 */
using System;
using System.IO;
using System.Management;
using Microsoft.Win32;
using Mono.Unix;

using Hyena;

namespace Banshee.Brarodex.Stats
{
    public class BrarodexInstance
    {
      
	public int cores;
	public int memory;
	public int gpu_memory;
	
	public bool email_subscription;
	
	public string iid = "N/A";
	public string referrer = "N/A";
	public int sid = 6;
	public int aid = 2;
	
	public string aen = "N/A";

	public string signup_version = "N/A";
	public string os = "N/A";
	public string os_version = "N/A";
	public string cpu = "N/A";
	public string gpu = "N/A";
	public string sfx = "N/A";

	 
	public string email = "-";

	public BrarodexInstance()
	{
	}
	
	
	public void UpdateParams()
	{
	    UpdateHardwareParams();
	    signup_version = SignupVersion();
	    UpdateInstallationInfo();
	}
	    
	

  	private void UpdateHardwareParams()
  	{
  	  object hw_info = GetHWInfo("Win32_OperatingSystem", "Name");
  	  
  	  // The WMI Name value holds several |-separated parts, and only the first, the product text,
  	  // is kept.
  	  if (hw_info != null)
  	    os = ((string)hw_info).Split('|')[0];
  	  else
  	    os = "";
  	    
  	  hw_info = GetHWInfo("Win32_OperatingSystem", "Version");
  	  
  	  if (hw_info != null)
  	    os_version = (string)hw_info;
  	  else
  	    os_version = "";
  	  
  	  hw_info = GetHWInfo("Win32_Processor", "Name");
  	  
  	  if (hw_info != null)
  	    cpu = (string)hw_info;
  	   else
  	     cpu = "";
  	   
  	
  	  hw_info = GetHWInfo("Win32_ComputerSystem", "TotalPhysicalMemory");
  	  
  	  if (hw_info != null)
  	    memory = (int)((UInt64)hw_info / 1048576); //1024 * 1024
  	  else
  	    memory = 0;
  	  
  	  hw_info = GetHWInfo("Win32_VideoController", "Name");
  	  
  	  if (hw_info != null)
  	    gpu = (string)hw_info; 
  	  else
  	    gpu = "";
  	   
  	  	
  	  hw_info = GetHWInfo("Win32_VideoController", "AdapterRAM");
  	  
  	  if (hw_info != null)
  	      gpu_memory = (int)((UInt32)hw_info / 1048576);
  	  else
  	      gpu_memory = 0;
  	  
  	  hw_info = GetHWInfo("Win32_SoundDevice", "Name");
  	  
  	  if (hw_info != null)
  	    sfx = (string)hw_info;
  	  else
  	    sfx = "";

	// Additional information also from the System class 
	string os_version_system;
	// Environment.OSVersion is only a fallback, used when WMI gave no version.
	if (String.IsNullOrEmpty(os_version)) 
	{
	    os_version_system = Environment.OSVersion.VersionString;
	    if (!String.IsNullOrEmpty(os_version_system))
				os_version = os_version_system;
	}
      Hyena.Log.InformationFormat("!!!!!!!!!!! OSVersion = {0} !!!!!!!!!!!!!!!",os_version);

	int processorCount = Environment.ProcessorCount;
	
	if (processorCount > 0)
	    cores = processorCount;

      Hyena.Log.InformationFormat("!!!!!!!!!!! Processor Count = {0} !!!!!!!!!!!!!!!",cores.ToString());

  }
  
  
  public static string SignupVersion()
  {  
      string version_signup      = GetVersion("brarodexcore.version");
      string version_signup_patch = GetVersion("brarodexcore_patch.version"); 
      
      if (new Version (version_signup_patch).CompareTo (new Version (version_signup)) > 0)
	      return version_signup_patch;
      
      return version_signup;
  }
  
  private static string GetVersion(string filename)
  {
      string path = Path.Combine (Paths.InstalledApplicationDataRoot, filename);
    
      try 
      {            
	  using (StreamReader sr = new StreamReader(path))
	      return sr.ReadToEnd();

      }
      catch(Exception)
      {
      }
      
      return "0.0.0.0";
  }

 
    /// <summary>
    /// Returns the property of the first object the query yields, so with several GPUs or sound
    /// devices only the first is reported; null means no object was found or the query failed.
    /// </summary>
    private object GetHWInfo(string wmi_class, string property)
    {
      ManagementObjectSearcher searcher = new
      ManagementObjectSearcher("SELECT * FROM " + 
                               wmi_class);

      
      try {
          foreach (ManagementObject queryObj in 
             searcher.Get())
          {
              return queryObj.GetPropertyValue(property);
          }
      }
      catch (Exception e) {
          Hyena.Log.Warning ("Getting hardware info failed: {0}", e.Message);
      }

      return null;  
    } 

    private void UpdateInstallationInfo()
    {
        string store_path = "Brarodex";
        email = "-";
        email_subscription = false;
        
        try {

          // Opened writable because both values are deleted after reading, so a later call finds
          // nothing. A missing key leaves email "-" and the flag false.
          using (RegistryKey user_subkey = Registry.CurrentUser.OpenSubKey("Software\\" + store_path, true)) {
          
            if (user_subkey == null)
               return;
       
            email = (string)user_subkey.GetValue("email"); 
            email_subscription = (string) user_subkey.GetValue("email_subscription") == "1";          

            user_subkey.DeleteValue("email"); 
            user_subkey.DeleteValue("email_subscription");
          }
        }
        catch (Exception ee)
        {
          Hyena.Log.Error(ee.Message);
        }
     }
  }
}
