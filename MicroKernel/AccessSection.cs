/*
 * Reads the microkernel configuration section into a directory of type references and writes share
 * entries back to a configuration file. ReadSection turns each configured reference element into a
 * TypeReference and collects them. SaveSection opens the config file beside the application and
 * makes sure the section exists. It then drops earlier file-system share entries, restores three
 * fixed entries if they are absent and appends one entry per share name.
 */
using System;
using System.Configuration;

namespace MicroKernel
{
	/// <summary>
	/// AccessSection ermöglicht das Lesen und Schreiben der Konfiguration
	/// </summary>
	public class AccessSection
	{	
		/// <summary>
		/// Opens the running executable's own configuration. Each element becomes a TypeReference
		/// added in file order, and that order is the index order ObjectFactory uses.
		/// </summary>
		internal static TypeReferenceDirectory ReadSection( string sectionName )
		{ TypeReferenceDirectory rc = new TypeReferenceDirectory();
		  System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration( ConfigurationUserLevel.None); 
		  CustomSection section = ( config.GetSection(sectionName) ) as CustomSection;
		  
		  foreach ( ReferenceElement x in section.References ) 
		  { TypeReference r = TypeReference.CreateTypeReference( x );  // x ist eine per Konfiguration  deklarative Referenz
		    if ( r != null ) rc.Add( r );
		  }
		  return rc;
		}

		//** Änderungen in der Konfiguration (Referenz: shares) wieder zurückspeichern.		
		public static void SaveSection( string[] Shares )
		{ 
			// The file name is fixed and joined to the application base directory, so this opens
			// the file by explicit path rather than through the running executable.
			ExeConfigurationFileMap myMap=new ExeConfigurationFileMap();
			myMap.ExeConfigFilename = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "S3Drive.exe.config");
			
			System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(myMap, ConfigurationUserLevel.None);
			CustomSection section; 
			// A missing section is created and saved at once, before it is fetched again below for
			// editing.
			if (config.Sections["microkernel"] == null) {
				section = new CustomSection();
				config.Sections.Add("microkernel", section);
				config.Save();
			}
			
		  section = ( config.GetSection("microkernel") ) as CustomSection;
			
			bool setLogon = false;
			bool setIPC = false;
			bool setSMB = false;
		  // Walks backwards because RemoveAt shifts later elements down; a forward loop would skip
		  // the element after each removal. Entries matching both type-name suffixes are earlier
		  // shares, removed so that the Shares array replaces them entirely.
		  for(int i=section.References.Count-1; i >=0; i--) {
			string theDesc = section.References[i].Description;
			switch (theDesc) {
				case "Logon": setLogon = true; break;
				case "IPC$": setIPC = true; break;
				case "SMBServer": setSMB = true; break;				
					default:
						if (section.References[i].KeyTypename.EndsWith("Interface.IFilesystem")
						&& section.References[i].ImplementationTypename.EndsWith("S3Filesystem")) {
						section.References.RemoveAt(i);
					}
					break;
			}
		  }
		  
		  if (!setLogon)
			  section.References.Add(new ReferenceElement("Logon", 
			  "Bramero.Interface.IAuth", "UserLogon", "Bramero.UserLogon")
			  );
			  
		  if (!setIPC)
			 section.References.Add(new ReferenceElement("IPC$", 
				"Bramero.Interface.IFilesystem", "NamedPipe", "Bramero.Filesystem.Pipe")
				); 
		  if (!setSMB) 
		  		section.References.Add(new ReferenceElement("SMBServer", 
			 		"Bramero.Interface.ISMBPortal", "PortalSMB", "Bramero.Portal.SMB.SMB")
			 ); 
		// Shares-Array in die Konfiguration schreiben
		for(int i=0; i<Shares.Length; i++) {
			// wenn Shares[i] nicht null und nicht ""
			if(Shares[i]!=null && Shares[i]!=String.Empty)
				section.References.Add(new ReferenceElement(Shares[i], 
				"Bramero.Interface.IFilesystem", "AmazonS3", 
				"Bramero.Filesystem.S3Filesystem", "true", "true")); 
		} 
		// ForceSave together with Full mode writes the whole section even when the configuration
		// API sees no change.
		section.SectionInformation.ForceSave = true;
		config.Save(System.Configuration.ConfigurationSaveMode.Full);
	   }
	}
}
