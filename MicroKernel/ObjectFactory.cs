/*
 * Creates objects from configured type references, looked up either by key type name and position
 * or by id. The directory is loaded from the microkernel section when the class is first used.
 */
using System;

namespace MicroKernel
{
	/// <summary>
	/// ObjectFactory defines the interface factory for objects
	/// </summary>
	/// 
	public class ObjectFactory
	{	public static object CreateInstance( System.Type t )
		{ return CreateInstance( t.FullName, 0 );
		}

		/// <summary>
		/// Both Type overloads pass FullName, so the keyType attribute must hold the full
		/// namespace-qualified name.
		/// </summary>
		public static object CreateInstance( System.Type t, int index )
		{ return CreateInstance( t.FullName, index );
		}

		public static object CreateInstance( string typename )
		{ return CreateInstance( typename, 0 );
		}
		  
		/// <summary>
		/// The index picks among several entries with the same keyType, in file order; with two
		/// file-system entries, index 1 yields the second. An unknown name or an index that is too
		/// large throws ApplicationException.
		/// </summary>
		public static object CreateInstance( string typename, int index )
		{	if ( _typeRefDir.containsKeyType( typename, index ) ) 
			{ return _typeRefDir.GetTypeRefByTypename( typename, index ).CreateInstance();
			}
			
			throw new ApplicationException( 
				  "ObjectFactory: Cannot instanciate object! Unknown type '" 
				+ typename + "' or index " + index + " out of bounds." );
		}

		public static object CreateInstanceFromId( string id )
		{	if ( _typeRefDir.containsId( id ) )
			{ return _typeRefDir.GetTypeRefById( id ).CreateInstance();
			}
			
			throw new ApplicationException( 
				  "ObjectFactory: Cannot instanciate object! Unkown reference id: " + id );
			
		}
		
		internal static TypeReference[] typeReferenceList()
	    { return _typeRefDir.references();
		}
		
		public static TypeReference[] typeReferenceList( string typename )
	    { return _typeRefDir.references( typename );
		}
		
		/// <summary>
		/// Filled once and never reloaded here, so entries saved later by SaveSection are not
		/// picked up by this directory.
		/// </summary>
		static TypeReferenceDirectory _typeRefDir = AccessSection.ReadSection( "microkernel" );
	}
}
