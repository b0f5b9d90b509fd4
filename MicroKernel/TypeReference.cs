/*
 * Holds one configured type entry and builds instances of it. CreateTypeReference copies a
 * ReferenceElement's attributes into fields and turns the singleton and parameter-constructor
 * strings into flags. LocalTypeReference.CreateInstance then loads the implementation by assembly
 * and type name. It either returns a new object on each call or caches one object per entry.
 */
using System;
using System.Reflection;

namespace MicroKernel
{
	/// <summary>
	/// TypeReference describes a configured type and creates its instances
	/// </summary>
	public abstract class TypeReference
	{
		internal string myId;
		internal string myDescription;
		internal string myKeyTypename;
		internal string myAssemblyName;
		internal string myImplementationTypename;
		internal bool   myIsSingleton = false;
		internal bool   myParameterConstructor = false;
		/// <summary>
		/// Cache for singleton entries; because ObjectFactory keeps these references in its static
		/// directory, one instance is shared per configured entry.
		/// </summary>
		internal Object mySingletonInstance = null;
		
		public abstract object CreateInstance();
		
		public static TypeReference CreateTypeReference( ReferenceElement node )
		{ TypeReference tr = new LocalTypeReference();

		  tr.FromConfigSection( node );
		  return tr;
		}

		internal virtual void FromConfigSection ( ReferenceElement node )
		{ myId                    = node.Id;
		  myDescription           = node.Description;
		  myKeyTypename           = node.KeyTypename;
		  myAssemblyName          = node.AssemblyName;
		  myImplementationTypename= node.ImplementationTypename;
		  
		  // A flag is true when the lowercased text occurs inside 1true: both 1 and True match,
		  // while false gives -1 and leaves the default false.
		  if ( node.Singleton != String.Empty )
		  { myIsSingleton = ( "1true".IndexOf(node.Singleton.ToLower()) >= 0 );
		  }
		  
		  if ( node.CallParameterConstructor != String.Empty ) 
		  { myParameterConstructor = ( "1true".IndexOf(node.CallParameterConstructor.ToLower())>=0 );
		  }
		}

		public string id
	  	{ get { return myId; }
      	}

		public string description
	  	{ get { return myDescription; }
      	}

		public string keyTypename
	  	{ get { return myKeyTypename; }
      	}
      
		public string assemblyName
	  	{ get { return myAssemblyName; }
      	}
      
		public string implementationTypename
	  	{ get { return myImplementationTypename; }
      	}
      
		public bool isSingleton
	  	{ get { return myIsSingleton; }
      	}
	}

	internal class LocalTypeReference : TypeReference
	{ internal override void FromConfigSection ( ReferenceElement node )
		{ base.FromConfigSection(node);
		}
		
		/// <summary>
		/// With the parameter-constructor flag set, the description is passed as the only
		/// constructor argument, so a share entry named Photos receives Photos; otherwise the
		/// parameterless constructor is used. Activator returns an ObjectHandle, which Unwrap turns
		/// into the object.
		/// </summary>
		public override object CreateInstance()
		{ if ( myParameterConstructor ) 
		  { if ( !isSingleton )
		    { return Activator.CreateInstance
		      ( myAssemblyName
			  , myImplementationTypename
		      , false
		      , BindingFlags.Default
		      , (Binder)null
		      , new object[]{ myDescription }
		      , null // cultureinfo
		      , null // activationAttributes
		      , null // securityAttributes
		      ).Unwrap();
		    }
		    else if ( mySingletonInstance == null )
		    { mySingletonInstance = Activator.CreateInstance
		      ( myAssemblyName
			  , myImplementationTypename
		      , false
		      , BindingFlags.Default
		      , (Binder)null
		      , new object[]{ myDescription }
		      , null // cultureinfo
		      , null // activationAttributes
		      , null // securityAttributes
		      ).Unwrap();
		  	}
		  }
		  else if  ( !isSingleton )
		  { return Activator.CreateInstance
		  	( myAssemblyName
		  	, myImplementationTypename
		  	).Unwrap();
		  }
		  else if ( mySingletonInstance == null )
		  { mySingletonInstance = Activator.CreateInstance
		    ( myAssemblyName
		    , myImplementationTypename
		    ).Unwrap();
		  }

		  // Reached only for singleton entries; it returns the cached object whether it was just
		  // created or made by an earlier call.
		  return mySingletonInstance;
		}
	}


}
