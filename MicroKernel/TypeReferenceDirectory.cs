using System;
using System.Collections;
// Verwaltung aller typeReferences, i.w. ein Wrapper

namespace MicroKernel
{
	/// <summary>
	/// Two indexes: by keyTypename, a list in insertion order, and by id. Hashtable.Add throws when
	/// a second reference has the same non-empty id.
	/// </summary>
	internal class TypeReferenceDirectory
	{ internal void Add( TypeReference tr )	
	  { if ( tr != null )
	    { if ( tr.id != String.Empty ) _idDir.Add( tr.id, tr );
	      if ( _typeDir.Contains( tr.keyTypename ) ) // schon mal eine identische TypeRef. vorhanden?
	      { ArrayList list = (ArrayList)_typeDir[ tr.keyTypename ]; // List mit der gleichen TypeRef ist da
	        list.Add( tr );
	      }
	      else
	      { ArrayList list = new ArrayList();
	        list.Add( tr );
	        _typeDir.Add( tr.keyTypename, list ); // neue List mit der gleichen Schlüssel anlegen
          }
	    }
	  }
	  
	  private Hashtable _typeDir = new Hashtable(); // zwei adressierbare TypeRef. nach Typname oder 
	  private Hashtable _idDir = new Hashtable();   //                                 oder nach Id
	  
	  /// <summary>
	  /// True when a reference exists at the 0-based index among those with this type.
	  /// </summary>
	  public bool containsKeyType( string typename, int index ) 
	  { if ( !_typeDir.Contains(typename) ) return false;
	    ArrayList al = (ArrayList)_typeDir[ typename ]; // suche die Liste von TypeRef. mit dem gleichen Typ
	    return ( index < al.Count );
	  }  
	  public bool containsId( string id )
	  { return _idDir.Contains( id );
	  }
	  
	  /// <summary>
	  /// Precondition: containsKeyType(typename, index) is true.
	  /// </summary>
	  public TypeReference GetTypeRefByTypename( string typename, int index )
	  { ArrayList al = (ArrayList)_typeDir[ typename ];
	    return (TypeReference)al[index];
	  }
	  
	  public TypeReference GetTypeRefByTypename( string typename )
	  { return GetTypeRefByTypename( typename, 0 ); // retourniere erstes von mehreren möglichen Typen
	  }

	  public TypeReference GetTypeRefById( string id )
	  { return (TypeReference)_idDir[ id ];
      }
	  
		// Summe aus Hashtabellen:
		public TypeReference[] references()
		{ ArrayList list = new ArrayList();
		  // Types come in Hashtable order, not insertion order; within a type, references keep
		  // insertion order.
		  foreach ( ArrayList l in _typeDir.Values ) 
		  { foreach ( TypeReference t in l ) list.Add(t);
		  }
		  return (TypeReference[])list.ToArray( typeof(TypeReference) );
		}

		public TypeReference[] references( string typename )
		{ ArrayList list = new ArrayList();
		  // An unknown typename gives an empty array.
		  foreach ( TypeReference t in (ArrayList)_typeDir[typename] ?? new ArrayList() )
		    list.Add(t);
		  return (TypeReference[])list.ToArray( typeof(TypeReference) );
		}
	}
}
