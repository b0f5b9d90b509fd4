/*
 * Defines the section, collection and element types through which the configuration API reads and
 * writes references. CustomSection exposes one collection whose items are added with the tag
 * local. ReferenceCollection keys each element by its description. ReferenceElement maps
 * attributes to string properties that TypeReference later parses.
 */
using System;
using System.Configuration;
//** Klassen zur Behandlung der Konfigurationsdaten

namespace MicroKernel
{
	// CustomSection dient dem Einlesen und Bereitstellen von Properties.
	// In der Konfigurationsdatei wird deshalb ein eigener Abschnitt angelegt, 
	// z. B. <references> darin die entsprechenden einträge, 
	//              <local description="NAME"
	//			   			 keyType="string"
	//			             assembly=""/>
	
	public class CustomSection : ConfigurationSection
	{
		public CustomSection()
		{
		}

	  /// <summary>
	  /// The collection is stored under the property name references and uses local, clear and
	  /// Remove as its item tags; the getter returns the collection held by the base section.
	  /// </summary>
	  [ ConfigurationProperty( "references", IsDefaultCollection = false ) 
	  , ConfigurationCollection( typeof(ReferenceCollection)
	                           , AddItemName = "local", ClearItemsName = "clear", RemoveItemName = "Remove"
	                           ) 
	  ] 
	   public ReferenceCollection References
		  {  get 
		  	{ return (ReferenceCollection)base["references"];
	        } 
		  }
	}

	public class ReferenceCollection : ConfigurationElementCollection
	{
		public ReferenceCollection()
		{}
		/// <summary>
		/// AddRemoveClearMap lets the file use the add, remove and clear tags named on the section
		/// property.
		/// </summary>
		public override ConfigurationElementCollectionType CollectionType 
		{
			get
			{ return ConfigurationElementCollectionType.AddRemoveClearMap; }
		}
		
		protected override ConfigurationElement CreateNewElement()
		{ return new ReferenceElement();
		}
		
		/// <summary>
		/// Description is the key, so a share name equal to Logon, IPC$ or SMBServer would have the
		/// same key as one of those fixed entries.
		/// </summary>
		protected override object GetElementKey(ConfigurationElement element)
		{ return ((ReferenceElement)element).Description;
		}

		public ReferenceElement this[int index]
		{	get { return (ReferenceElement) BaseGet(index); }
			// Setting an index replaces the element there: the old element is removed first, then
			// the new one is inserted at the same position.
			set 
			{ if ( BaseGet(index) != null ) { BaseRemoveAt(index); }
		      BaseAdd(index, value);
		    }
		}

		/// <summary>
		/// Looks up by description key; it is declared new because ConfigurationElement already has
		/// a string indexer for property values.
		/// </summary>
		public new ReferenceElement this[string Name]
		{	get { return (ReferenceElement) BaseGet(Name); } }

		public int IndexOf(ReferenceElement reference)
		{ return BaseIndexOf(reference);
		}

		public void Add(ReferenceElement reference)
		{ BaseAdd(reference);
		}

		/// <summary>
		/// Every public Add goes through here with throwIfExists false, so adding an element whose
		/// description is already present does not throw.
		/// </summary>
		protected override void BaseAdd(ConfigurationElement element)
		{ BaseAdd(element, false);
		}
		
		/// <summary>
		/// Removes by description only when BaseIndexOf finds the element, so an element not in the
		/// collection is ignored.
		/// </summary>
		public void Remove(ReferenceElement reference)
		{ if ( BaseIndexOf( reference ) >= 0 ) BaseRemove( reference.Description ); 
		}
		
		public void RemoveAt(int index)
		{ BaseRemoveAt(index);
		}

		public void Remove(String name)
		{ BaseRemove(name); 
		}

		public void Clear()
		{ BaseClear(); 
		}
	}
	
	public class ReferenceElement : ConfigurationElement
	{
		/// <summary>
		/// singleton and ParameterConstructor are strings that TypeReference reads as true when
		/// they are 1 or true, in any case. Share entries use this form with both set to true.
		/// </summary>
		public ReferenceElement( string description   // Beschreibung
		                       , string keyType       // Interface, das implementiert wird z.B. IFilesystem
		                       , string assembly      // .net-Assembly-Alias z.B. 'AmazonS3'
		                       , string implementationType // Typename in dieser .net-Assembly z.B 'Bramero.Filesystem.S3Filesystem'
		                       , string singleton     // Einzelinstanz (true/false) 
		                       , string ParameterConstructor // Instantiierung (Konstruktor) mit Beschreibung als Parameter (true/false)
		                       ) { Description			= description;
				                 KeyTypename				= keyType;
				                 AssemblyName				= assembly;
				                 ImplementationTypename		= implementationType;
				                 Singleton					= singleton;
				                 CallParameterConstructor	= ParameterConstructor;
				               }
		/// <summary>
		/// This short form defaults to one shared instance built with the parameterless
		/// constructor, as used for the fixed Logon, IPC$ and SMBServer entries.
		/// </summary>
		public ReferenceElement( string description   // Beschreibung
		                       , string keyType       // Interface, das implementiert wird z.B. IFilesystem
		                       , string assembly      // .net-Assembly-Alias z.B. 'AmazonS3'
		                       , string implementationType // Typename in dieser .net-Assembly z.B 'Bramero.Filesystem.S3Filesystem'
		                       ) { Description			= description;
				                 KeyTypename				= keyType;
				                 AssemblyName				= assembly;
				                 ImplementationTypename		= implementationType;
				                 Singleton					= "true";
				                 CallParameterConstructor	= "false";
				               }
		public ReferenceElement()
		{}
		
		/// <summary>
		/// IsKey marks description as the attribute that GetElementKey returns for lookup and
		/// removal.
		/// </summary>
		[ ConfigurationProperty( "description", IsKey = true) ] 
    	public string Description
      	{ 	get { return (string) this["description"]; }
		  	set { this["description"] = value; } 
      	}

		[ ConfigurationProperty( "keyType" ) ]
    	public string KeyTypename
      	{ 	get { return (string) this["keyType"]; }
		  	set { this["keyType"] = value; } 
      	}

		[ ConfigurationProperty( "assembly" ) ]
    	public string AssemblyName
      	{ 	get { return (string) this["assembly"]; }
		  	set { this["assembly"] = value; }
      	}

		[ ConfigurationProperty( "implementationType" ) ]
    	public string ImplementationTypename
      	{ 	get { return (string) this["implementationType"]; }
		  	set { this["implementationType"] = value; }
      	}

		[ ConfigurationProperty( "singleton" ) ]
    	public string Singleton
      	{ 	get { return (string) this["singleton"]; }
		  	set { this["singleton"] = value; } 
      	}

		[ ConfigurationProperty( "parameter_constructor" ) ]
    	public string CallParameterConstructor
      	{ 	get { return (string) this["parameter_constructor"]; }
		  	set { this["parameter_constructor"] = value; } 
      	}

		/// <summary>
		/// No constructor sets id, so only an id given in the file makes an entry reachable through
		/// CreateInstanceFromId.
		/// </summary>
		[ ConfigurationProperty( "id" ) ]
    	public string Id
      	{ 	get { return (string) this["id"]; }
		  	set { this["id"] = value; } 
      	}
	}
}
