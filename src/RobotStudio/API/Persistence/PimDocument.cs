using System;
using System.Text;
using System.Xml;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Reflection;
using System.Threading;

using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using RobotStudio.API.Core;
using System.Globalization;

using ZipFile = Ionic.Zip.ZipFile;
using CompressionLevel = Ionic.Zlib.CompressionLevel;
using ZipEntry = Ionic.Zip.ZipEntry;
namespace RobotStudio.API.Persistence
{

	public class PimDocument
	{
		#region Construction and initialization
		//Construct a new document, this will be
		//the constructor if you create a new document
		public PimDocument( Project rootObject, string docType )
		{
			// The root always gets id 1 and numbering continues at 2, so a root that already has
			// an id would break this numbering.
			if( rootObject.PimId != -1 )
			{
				throw new ArgumentException( "rootObject already has a PimId" );
			}

			_docType = docType;
			rootObject.PimId = 1;
			_nextId = 2;
			_rootObject = rootObject;
			rootObject.OpenDocument = this;
			_documentVersion = _currentVersion;
			// Registering here lets LoadAsync with allowExisting find this document instead of
			// opening the file a second time.
			PimDocumentManager.AddDocument( this );
		}

		//Construct an empty document
		private PimDocument()
		{

		}
		#endregion

		#region Properties and corresponding fields/methods

		[CLSCompliant( false )]
		public static bool KeepAutoSaveOnClose { get; set; }

		public static int CompressionLevel { get; set; } = 5;

		public Project RootObject
		{
			get
			{
				return _rootObject;
			}
		}

		public bool IsSavingCopy
		{
			get;
			private set;
		} = false;

		public string DocumentType
		{
			get
			{
				return _docType;
			}
		}

		public long TotalSize
		{
			get
			{
				return _totalSize;
			}
		}

		/// <summary>
		/// The document version of this document, currently supported version is 5.
		/// If a document is loaded from an older version, the document will be upgraded
		/// when saving.
		/// </summary>
		[CLSCompliantAttribute( false )]
		public int CompatibilityVersion
		{
			get { return _documentVersion; }
		}
		#endregion

		#region Public methods

		public Dictionary<int, ProjectObject> GetIdToObjectTable( bool createIds )
		{
			Dictionary<int, ProjectObject> map = new Dictionary<int, ProjectObject>();
			GetIdToObjectMapRec( _rootObject, map, createIds );
			return map;
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Walks the object tree depth first. A type marked NonPersistent gets no id and no map
		/// entry; its children are still visited unless the attribute is Recursive.
		/// </summary>
		private void GetIdToObjectMapRec( ProjectObject obj, Dictionary<int, ProjectObject> map, bool createIds )
		{
			var npAtt = obj.GetType().GetTypeInfo().GetCustomAttribute<NonPersistentAttribute>( false );
			if( npAtt == null )
			{
				// Non-short-circuit & is used here; both operands are plain bools, so the result
				// equals &&.
				if( obj.PimId == -1 & createIds )
				{
					obj.PimId = _nextId;
					_nextId++;
				}
				if( obj.PimId != -1 )
				{
					// Dictionary.Add throws on a duplicate id, so two objects sharing a PimId stop
					// the walk.
					map.Add( obj.PimId, obj );
				}
			}
			if( npAtt == null || !npAtt.Recursive )
			{
				// Iterate over all the objects children
				var children = obj.InternalChildren;
				if( children != null )
				{
					foreach( ProjectObject child in children )
					{
						GetIdToObjectMapRec( child, map, createIds );
					}
				}
			}
		}

		/// <summary>
		/// Converts a byte count into a share of this document's progress range, e.g. 50 bytes of
		/// 200 total in a 0..100 range gives 25.
		/// </summary>
		private double CalcProgressDelta( long size )
		{
			return (double)size / _totalSize * ( _progressEnd - _progressStart );
		}

		#region Loading

		private async Task LoadZipAsync( Stream fileStream, long fileSize, string docType, bool readOnly, Guid? requiredGuid )
		{
			CheckCancellation();

			// The total starts as the file size and grows as referenced documents are found, so
			// progress deltas are relative to everything loaded.
			_totalSize = fileSize;	// For progress reporting

			// leaveOpen is true because _fileHandle stays open after loading as the lock on an
			// editable document.
			using( _zipArchive = new ZipArchive( fileStream, ZipArchiveMode.Read, true ) ) //true = leave stream open even if this disposes
			{
				var pimEntry = _zipArchive.GetEntry( "PIM.xml" );
				using( var pimStream = pimEntry.Open() ) //This handles all the threads and task internally
				{
					await LoadXmlAsync( pimStream, docType, pimEntry.CompressedLength, fileSize, requiredGuid );
				}

				CheckCancellation();

				if( _rootObject != null )
				{
					_rootObject.DocumentInfo.Populate( _zipArchive );
				}
			}
			// Cleared after disposal so that GetZipEntry and the stream-loading code see that no
			// archive is available.
			_zipArchive = null;
		}

		private async Task<Dictionary<int, ProjectObject>> LoadXmlAsync( Stream xmlStream, string expectedDocType, long pimStreamSize, long fileSize, Guid? requiredGuid )
		{
			_mapIdToObject = new Dictionary<int, ProjectObject>();
			_mapRefDocs = new Dictionary<int, RefDocInfo>();
			double pimStreamProgressDelta = CalcProgressDelta( pimStreamSize );

			_failedObjectRefs.Clear();

			XDocument xmlDoc = null;
			await Task.Run( () => { xmlDoc = XDocument.Load( xmlStream ); } );
			// Parsing the XML counts for half of the PIM.xml progress share; reading the object
			// data counts for the other half below.
			_curProgress += pimStreamProgressDelta / 2;
			if( _externalProgress != null )
			{
				_externalProgress( _curProgress );
			}

			CheckCancellation();

			var pimDocElem = xmlDoc.Root;
			XNamespace ns = "urn:dravevio-robotics-pim";

			_docType = pimDocElem.Attribute( "DocumentType" ).Value;
			if( _docType != expectedDocType )
			{
				throw new IOException( "Invalid document type" );
			}

			Version version = null;
			var saveAttrib = pimDocElem.Attribute( "SaveVersion" );
			if( saveAttrib != null )
			{
				Version.TryParse( saveAttrib.Value, out version );
			}
			if( version == null )
			{
				//Older version documents did not specify the SaveVersion
				//attribute. In that case the document save version is set to 1.0
				version = new Version( 1, 0 );
			}

			// If the Version attribute does not parse, TryParse leaves 0, not 1, which then
			// differs from the current version and triggers the version notification.
			_documentVersion = 1;
			Int32.TryParse( pimDocElem.Attribute( "Version" ).Value, out _documentVersion );

			if( _documentVersion != _currentVersion || version != RobotStudioAPI.Version )
			{
				//Document version or Save version differ
				//Notify the user
				ProjectVersionEventArgs e = new ProjectVersionEventArgs( _fileName, _docType, version, _documentVersion == _currentVersion );
				Project.RaiseProjectFileDifferentVersion( e );
				// A newer format cannot be read at all; an older one only requires confirmation
				// and is upgraded on the next save.
				if( _documentVersion > _currentVersion )
				{
					//Saved in a later format, we cannot support that
					throw new OperationCanceledException( "The document is of a later version than supported by this application." );
				}
				if( e.Cancel )
				{
					//User request cancel, don't open
					throw new OperationCanceledException( "Load was canceled by user" );
				}
			}

			//Load history
			foreach( var upElem in pimDocElem.Element( ns + "DocumentHistory" ).Elements() )
			{
				HistoryEntry entry = new HistoryEntry();
				entry.UserName = upElem.Attribute( "User" ).Value;
				entry.Time = DateTime.ParseExact( upElem.Attribute( "Time" ).Value, "s", CultureInfo.InvariantCulture );
				entry.Guid = new Guid( upElem.Attribute( "GUID" ).Value );
				entry.HighestId = Int32.Parse( upElem.Attribute( "HighestID" ).Value );
				_historyEntries.Add( entry );
			}

			// Used when this document is loaded as a reference: the file must contain the GUID
			// that the referencing document recorded, or it is a different revision.
			if( requiredGuid != null && !_historyEntries.Any( entry => entry.Guid == requiredGuid.Value ) )
			{
				throw new InvalidGuidException();
			}

			//Load referenced documents
			List<RefDocInfo> refDocs = new List<RefDocInfo>();
			var refDocElem = pimDocElem.Element( ns + "ReferencedDocuments" );
			foreach( XElement docRef in refDocElem.Elements() )
			{
				int id = Int32.Parse( docRef.Attribute( "ID" ).Value );
				string docType = docRef.Attribute( "DocumentType" ).Value;

				string location = docRef.Attribute( "Location" ).Value;
				string relativeLocation = (string)docRef.Attribute( "RelativeLocation" );
				string guid = docRef.Attribute( "GUID" ).Value;
				// Station references are not followed; GetRefDocId never writes them either.
				if( docType == "Station" )
				{
					continue;
				}
				var refDocResult = await PimDocumentManager.FindReferencedDocumentAsync( this, location, relativeLocation, docType );

				if( refDocResult != null )
				{
					// Referenced documents that are loaded here add their file size so that their
					// progress fits inside this document's range.
					_totalSize += refDocResult.FileSize;
					RefDocInfo refDoc = new RefDocInfo
					{
						Id = id,
						Uri = refDocResult.ActualUri,
						Size = refDocResult.FileSize,
						DocType = docType,
						PimDocument = refDocResult.AlreadyLoadedDoc,
						Guid = string.IsNullOrEmpty( guid ) ? Guid.Empty : new Guid( guid )
					};
					refDocs.Add( refDoc );
				}
				else
				{
					//Document cannot be found
					if( Project.ReferencedProjectFileNotFoundRegistered )
					{
						throw new FileNotFoundException( "Referenced document not found", location );
					}
				}
			}

			CheckCancellation();

			//First try to find one of the referenced documents in the list of
			//already loaded documents
			foreach( RefDocInfo info in refDocs )
			{
				bool match = true;
				if( info.PimDocument == null )
				{
					var progressDelta = CalcProgressDelta( info.Size );
					try
					{
						// Component libraries are opened read-only, so loading them does not lock
						// their file for writing.
						bool readOnly = ( info.DocType == "ComponentLibrary" );
						info.PimDocument = await LoadAsync( info.Uri, info.DocType,
							readOnly, true, info.Guid, _cancellationToken, _externalProgress, _curProgress, _curProgress + progressDelta );
						CheckCancellation();
					}
					catch( InvalidGuidException )
					{
						// A guid mismatch leaves info.PimDocument null and falls through to the
						// user prompt below.
						match = false;
					}
					_curProgress += progressDelta;
				}
				else if( !info.PimDocument._historyEntries.Any( entry => entry.Guid == info.Guid ) )
				{
					match = false;
					info.PimDocument = null;
				}
				if( !match )
				{
					//Guid differs, ask the user if he wants to load it anyway
					var resp = Project.RaiseReferencedProjectFileNotSame( _docType == "Station" ? ProjectType.Station : _docType == "ComponentLibrary" ? ProjectType.ComponentLibrary : ProjectType.Undefined, info.Uri );
					// A true response from the handler aborts the whole load.
					if( resp )
					{
						throw new OperationCanceledException();
					}
				}

				// Keeps newly assigned reference ids above every id already used in the file.
				if( info.Id >= _nextRefDocId )
				{
					_nextRefDocId = info.Id + 1;
				}

				//Now we have loaded all the referenced documents.
				//Build the id->object tables for the referenced documents
				info.IdToObjectTable = info.PimDocument != null ? info.PimDocument.GetIdToObjectTable( false ) : new Dictionary<int, ProjectObject>();

				_mapRefDocs.Add( info.Id, info );
			}

			//Now load root object id
			var rootObjectElem = pimDocElem.Element( ns + "RootObject" );
			var rootObjectId = Int32.Parse( rootObjectElem.Attribute( "ID" ).Value );

			//Now create the root object
			XElement objectsElem = pimDocElem.Element( ns + "Objects" );
			// NextUnusedID from the file is taken as-is, so ids given to objects created later do
			// not collide with stored ones.
			_nextId = Int32.Parse( objectsElem.Attribute( "NextUnusedID" ).Value );

			List<XElement> objElems = new List<XElement>();
			List<ProjectObject> listObjects = new List<ProjectObject>();

			// All objects are created before any property is read, so references to later objects
			// in the file can be resolved from _mapIdToObject.
			await Task.Run( () =>
			{
				foreach( XElement objElem in objectsElem.Elements() )
				{
					// objElems and listObjects grow together, so index i in each refers to the
					// same object during parsing.
					objElems.Add( objElem );

					try
					{
						var obj = PimTypeManager.CreateObject( this, objElem.Name.LocalName, objElem, ns );
						int id = Int32.Parse( objElem.Attribute( "ID" ).Value );
						obj.PimId = id;
						_mapIdToObject.Add( id, obj );
						listObjects.Add( obj );
						if( id == rootObjectId )
						{
							_rootObject = (Project)obj;
						}
					}
					catch( Exception )
					{
						throw;
					}
				}
			} );
			CheckCancellation();

			BeforeReadObjectData( fileSize );

			await Task.Run( () =>
			{
				// Parallel parsing needs both stream threads enabled and more than 1000 objects;
				// below that, a plain loop is used.
				bool parallelParsing = _numStreamLoadThreads > 0 && objElems.Count > 1000;
				bool singleThreadTypeInit = false;
				// Thread initializers are called here only when no stream threads are used; with
				// stream threads, StreamLoadThread calls them on its own threads.
				if( _numStreamLoadThreads == 0 && PimTypeManager.OnThreadInit != null )
				{
					PimTypeManager.OnThreadInit();
					singleThreadTypeInit = true;
				}
				Action<int> parseObject = ( i ) =>
				{
					var objElem = objElems[i];
					var obj = listObjects[i];
					ReadObjectData( ns, objElem, obj );
				};

				if( !parallelParsing )
				{
					for( int i = 0; i < objElems.Count; i++ )
					{
						parseObject( i );
					}
				}
				else
				{
					Parallel.For( 0, objElems.Count, parseObject );
				}

				if( singleThreadTypeInit && PimTypeManager.OnThreadShutdown != null )
				{
					PimTypeManager.OnThreadShutdown();
				}
			} );
			_curProgress += pimStreamProgressDelta / 2;
			if( _externalProgress != null )
			{
				_externalProgress( _curProgress );
			}

			// Streams queued during parsing are loaded here, before any AfterLoad call, so objects
			// see their stream data.
			await LoadStreamsAsync();

			// All internal AfterLoad calls finish before any public AfterLoad call, and the root
			// object's AfterLoad runs last of all.
			foreach( ProjectObject obj in _mapIdToObject.Values )
			{
				// Call internal AfterLoad
				obj.AfterLoadInternal( this );
			}

			CheckCancellation();
			foreach( ProjectObject obj in _mapIdToObject.Values.Except( new Project[] { _rootObject } ) )
			{
				// Call AfterLoad
				obj.AfterLoad( this );
			}
			if( _rootObject != null )
			{
				_rootObject.AfterLoad( this );
			}

			// The map is returned but the field is cleared, so the document does not keep every
			// loaded object alive.
			var idToObjectTable = _mapIdToObject;
			// Clear the nasty leak of ProjectObjects after loading a document
			_mapIdToObject = null;
			_mapRefDocs = null;

			// Old documents are written back in the current version, and _forceFullSave makes the
			// next Save rewrite them completely.
			if( _documentVersion != _currentVersion )
			{
				//This was an old document, write it as a current document
				_forceFullSave = true;
				//Update the version without checking for out of range.
				//Out of range versions are not allowed to be upgraded
				_documentVersion = _currentVersion;
			}
			return idToObjectTable;
		}

		private int ComputeNumStreamLoadThreads( long fileSize )
		{
			// Use multithreading if 
			// * If we are loading from a zip archive and 
			// * The size of the archive is larger than a specified threshold
			int numThreads = 1;
			if( _zipArchive != null && fileSize > _minMultiThreadLoadSize )
			{
				// Streams load on several threads only for zip files over 16 MiB (1 << 24); e.g. 8
				// cores and 20 entries gives min(7, 17) = 7 threads, never fewer than 1.
				numThreads = Math.Max( 1, Math.Min( Environment.ProcessorCount - 1, _zipArchive.Entries.Count - 3 ) );
			}
			return numThreads;
		}

		private void ReadObjectData( XNamespace ns, XElement objElem, object obj )
		{
			foreach( XElement elem in objElem.Elements() )
			{
				string propertyLocal = elem.Name.LocalName;
				PimPropertyTypeInfo propInfo = PimTypeInfo.FromType( obj.GetType() ).GetFieldInfo( propertyLocal );
				if( propInfo != null )
				{
					FieldInfo field = propInfo.Field;
					Type fieldType = field.FieldType;
					// The conversion mode is set per property while it is read and restored
					// afterwards; NoConversion is kept for nested records. Each parsing thread has
					// its own mode.
					PimConvert oldConvert = _convert.Value;
					if( _convert.Value != PimConvert.NoConversion )
					{
						_convert.Value = propInfo.Convert;
					}
					// Types are recognised by name prefix, so any list type named Cm... or List...
					// is filled through IList, directly or through its InternalList property.
					if( fieldType.Name.StartsWith( "CmList", StringComparison.Ordinal ) || fieldType.Name.StartsWith( "List", StringComparison.Ordinal ) )
					{
						object cmListObj = field.GetValue( obj );
						TypeInfo cmListTypeInfo = cmListObj.GetType().GetTypeInfo();
						IList cmList;
						if( cmListObj is IList )
						{
							cmList = (IList)cmListObj;
						}
						else
						{
							cmList = (IList)cmListTypeInfo.DeclaredProperties.First( p => p.Name == "InternalList" ).GetValue( cmListObj, null );
						}

						Type elemType = cmListTypeInfo.GenericTypeArguments[0];

						foreach( XElement cmElem in elem.Elements() )
						{
							var elemObj = ReadPropertyElement( ns, cmElem, elemType );
							if( elemObj == null )
							{
								ApplicationLogger.LogError( string.Format( "PimDocument.ReadObjectData(): CmList contains null elem - {0}.{1}", obj, propertyLocal ) );
							}
							else
							{
								cmList.Add( elemObj );
							}
						}

					}
					else if( fieldType.Name.StartsWith( "CmMap", StringComparison.Ordinal ) || fieldType.Name.StartsWith( "Dictionary", StringComparison.Ordinal ) )
					{
						object cmMapObj = field.GetValue( obj );
						TypeInfo cmMapTypeInfo = cmMapObj.GetType().GetTypeInfo();
						IDictionary cmMap;
						if( cmMapObj is IDictionary )
						{
							cmMap = (IDictionary)cmMapObj;
						}
						else
						{
							cmMap = (IDictionary)cmMapTypeInfo.DeclaredProperties.First( p => p.Name == "InternalDictionary" ).GetValue( cmMapObj, null );
						}

						Type[] elemTypes = cmMapTypeInfo.GenericTypeArguments;
						Type keyType = elemTypes[0];
						Type valueType = elemTypes[1];

						foreach( XElement cmElem in elem.Elements() )
						{
							XElement keyElem = cmElem.Element( ns + "Key" );
							XElement valueElem = cmElem.Element( ns + "Value" );
							try
							{
								object keyRef = ReadPropertyElement( ns, keyElem, keyType );
								object valueRef = ReadPropertyElement( ns, valueElem, valueType );
								// Map entries whose key reads as null are dropped.
								if( keyRef != null )
								{
									cmMap.Add( keyRef, valueRef );
								}
							}
							catch( NotSupportedException )
							{
								//Skip this indexer, there seems to be an empty tag in the LIBRARY attribute list
							}
						}
					}
					else
					{
						try
						{
							object elemObj = ReadPropertyElement( ns, elem, fieldType );
							field.SetValue( obj, elemObj );
						}
						catch( Exception e )
						{
							// A property that fails to read is logged and left at its default, so
							// the rest of the object still loads.
							ApplicationLogger.LogExceptionOnce( string.Format( "PIM: Failed to read property: {0}", propertyLocal ), e, false );
						}
					}
					_convert.Value = oldConvert;
				}
			}
		}

		private object ReadPropertyElement( XNamespace ns, XElement elem, Type type )
		{
			// PrimitiveType
			if( type.GetTypeInfo().IsPrimitive )
			{
				var valueStr = elem.Attribute( "Value" ).Value;
				if( type == typeof( bool ) )
				{
					//Boolean is a special case that Convert.ChangeType cannot handle correctly
					return valueStr == "true";
				}
				else if( type == typeof( double ) && valueStr == "1.79769313486232E+308" )
				{
					//Infinity is not handled by parse, hardcode it
					return double.MaxValue;
				}
				else
				{
					object val = Convert.ChangeType( valueStr, type, CultureInfo.InvariantCulture );
					// Version 1 documents stored lengths in millimetres; a ConvertLength property
					// is scaled to metres, e.g. 250 becomes 0.25.
					if( _documentVersion == 1 && _convert.Value == PimConvert.ConvertLength )
					{
						if( type == typeof( Double ) )
						{
							val = ( (Double)val ) * 1e-3;
						}
						else if( type == typeof( Single ) )
						{
							val = ( (Single)val ) * 1e-3f;
						}
					}
					return val;
				}
			}

			// StringType
			if( type == typeof( String ) )
			{
				return elem.Attribute( "Value" ).Value;
			}

			var pimTypeInfo = PimTypeInfo.FromType( type );
			//ReferenceType
			if( pimTypeInfo != null )
			{
				if( pimTypeInfo.Class == PimTypeInfo.TypeClass.ProjectObject )
				{
					int id = Int32.Parse( elem.Attribute( "ID" ).Value );

					string docIdStr = (string)elem.Attribute( "DocID" );
					int docId = -1;
					// A DocID of "-1" or no DocID at all means a local reference.
					if( Int32.TryParse( docIdStr, out docId ) && docId != -1 )
					{
						//Reference to another document
						Object xref = GetExternalObject( docId, id );
						if( xref != null )
						{
							return xref;
						}
						else
						{
							//Referenced document not found, save the backreference list and return null
							var parentIdAttribute = elem.Parent.Attribute( "ID" );
							if( parentIdAttribute != null )
							{
								// A reference that cannot be resolved is recorded with the file
								// path it pointed to, so GetFailedObjectRefDocPath can report it
								// later.
								if( _mapRefDocs.ContainsKey( docId ) )
								{
									lock( _lock )
									{
										_failedObjectRefs.Add( new FailedObjectRef
										{
											Object = _mapIdToObject[Int32.Parse( parentIdAttribute.Value )],
											Property = elem.Name.LocalName,
											DocPath = _mapRefDocs[docId].Uri
										} );
									}
								}
							}
							return null;
						}
					}
					else
					{
						//Local reference
						if( id == -1 )
						{
							//Something is wrong, ignore the reference
							return null;
						}
						else if( !_mapIdToObject.ContainsKey( id ) )
						{
							//The id is supposed to exist, but it does not.
							//This can happen in cases where the PIM document is corrupt (i.e. not available).
							//We're keeping this project alive anyway, so don't throw
							return null;
						}
						else
						{
							if( id == -1 )
							{
								//Bug in old version could a have saved a
								//corrupt reference, handle that
								return null;
							}
							else
							{
								//Return real reference
								return _mapIdToObject[id];
							}
						}
					}
				}
			}

			if( type.IsArray )
			{
				var elements = elem.Elements().ToList();
				int count = elements.Count;
				Type elemType = type.GetElementType();
				if( elemType == typeof( object ) )
				{
					throw new NotSupportedException();
				}
				Array arr = Array.CreateInstance( elemType, count );

				for( int i = 0; i < count; i++ )
				{
					var arrayElem = elements[i];
					object elemObj = ReadPropertyElement( ns, arrayElem, elemType );
					arr.SetValue( elemObj, i );
				}
				return arr;
			}
			else if( pimTypeInfo != null && pimTypeInfo.Class == PimTypeInfo.TypeClass.Record )
			{
				object recordObj = CreateObject( pimTypeInfo.PimType ?? type, true );
				ReadObjectData( ns, elem, recordObj );
				if( pimTypeInfo.PimType != null )
				{
					return pimTypeInfo.PimType.GetTypeInfo().DeclaredMethods.Where( m => m.Name == "op_Implicit" && m.ReturnType == pimTypeInfo.Type ).Single().Invoke( null, new[] { recordObj } );
				}
				return recordObj;
			}
			else if( type == typeof( object ) )
			{
				var objElem = elem.Elements().FirstOrDefault();
				var childElemName = objElem.Name.LocalName;
				switch( childElemName )
				{
				case "String":
					return ReadPropertyElement( ns, objElem, typeof( string ) );
				case "Short":
					return ReadPropertyElement( ns, objElem, typeof( Int16 ) );
				case "Integer":
					return ReadPropertyElement( ns, objElem, typeof( Int32 ) );
				case "Float":
					return ReadPropertyElement( ns, objElem, typeof( Single ) );
				case "Double":
					return ReadPropertyElement( ns, objElem, typeof( Double ) );
				case "Bool":
					return ReadPropertyElement( ns, objElem, typeof( Boolean ) );
				case "ObjectRef":
					return ReadPropertyElement( ns, objElem, typeof( ProjectObject ) );
				case "Element":
					string typeName = objElem.Attribute( "type" ).Value;
					if( !string.IsNullOrEmpty( typeName ) )
					{
						var typeInfo = PimTypeInfo.FromPersistentName( typeName );
						if( typeInfo != null )
						{
							return ReadPropertyElement( ns, objElem, typeInfo.Type );
						}
					}
					throw new NotSupportedException( string.Format( "PIM: Elememt type '{0}' is not supported.", typeName ) );
				case "Array":
					string typeNameStr = objElem.Attribute( "elemType" ).Value;
					PimTypeInfo arrTypeInfo = PimTypeInfo.FromPersistentName( typeNameStr );
					Type elemType;
					if( arrTypeInfo != null )
					{
						elemType = arrTypeInfo.Type;
					}
					else
					{
						//Try fallback conversion when loading old formats
						elemType = GetChildElemTypeFromTypeName( typeNameStr );
					}
					var elements = objElem.Elements().ToList();
					int count = elements.Count;
					if( elemType == typeof( object ) )
					{
						throw new NotSupportedException();
					}
					Array arr = Array.CreateInstance( elemType, count );
					for( int i = 0; i < count; i++ )
					{
						var arrayElem = elements[i];
						object elemObj = ReadPropertyElement( ns, arrayElem, elemType );
						arr.SetValue( elemObj, i );
					}
					return arr;
				default:
					throw new NotSupportedException( string.Format( "PIM: Property '{0}' type not supported.", objElem.Name ) );
				}
			}
			else if( pimTypeInfo != null && pimTypeInfo.Class == PimTypeInfo.TypeClass.StreamedObject )
			{
				string streamId = elem.Attribute( "StreamID" ).Value;

				// The null stream id "-1" means no stream was saved for this property.
				if( streamId == _nullStreamId )
				{
					return null;
				}

				if( !pimTypeInfo.StreamEnabled )
				{
					return null;
				}

				// The check, the creation and both maps are kept under one lock, because objects are
				// parsed on several threads at once.
				lock( _lock )
				{
					// A stream id already seen returns the same object, so two properties that share a
					// stream also share one instance.
					if( _idToStreamObjForLoad.ContainsKey( streamId ) )
					{
						ApplicationLogger.LogError( "PimDocument.ReadPropertyElement(): Duplicate PIM id. Streamid = " + streamId );
						return _idToStreamObjForLoad[streamId];
					}

					IStreamedObject streamedObj = CreateObject( type, false ) as IStreamedObject;
					if( streamedObj != null )
					{
						if( _zipArchive != null )
						{
							string entryName = GetStreamName( streamedObj, streamId );
							var zipArchiveEntry = _zipArchive.GetEntry( entryName );
							if( zipArchiveEntry != null )
							{
								long streamSize = zipArchiveEntry.Length;
								if( streamSize > 0 )
								{
									double streamProgressDelta = CalcProgressDelta( zipArchiveEntry.CompressedLength );
									// Add the object to the list, load later in another thread...
									if( _numStreamLoadThreads > 0 )
									{
										lock( _lock )
										{
											_streamsToLoad.Add(
												new PimStreamLoadInfo( zipArchiveEntry.FullName, streamedObj, pimTypeInfo.StreamPriority, zipArchiveEntry.CompressedLength ) );
										}
									}
									else
									{
										using( var stream = zipArchiveEntry.Open() )
										{
											streamedObj.Load( this, stream, streamSize, _externalProgress, _curProgress, _curProgress + streamProgressDelta );
										}
										_curProgress += streamProgressDelta;
										if( _externalProgress != null )
										{
											_externalProgress( _curProgress );
										}
									}
								}
							}
							else
							{
								// Couldn't find the stored file inside the archive
								ApplicationLogger.LogError( "PIM: Could not load stream " + entryName );
							}
						}
						else
						{
							LoadStorageStream( streamedObj, streamId, elem );
						}
						// Both maps are filled so that a later incremental save can find this stream's
						// existing entry by object.
						_idToStreamObjForLoad.Add( streamId, streamedObj );
						_streamObjToId.Add( streamedObj, streamId );
					}
					return streamedObj;
				}
			}
			else if( type.GetTypeInfo().IsEnum )
			{
				var intValue = elem.Attribute( "Value" ).Value;
				return Int32.Parse( intValue );
			}
			return null;
		}

		internal ProjectObject GetExternalObject( int docId, int id )
		{
			RefDocInfo docInfo;
			if( _mapRefDocs.TryGetValue( docId, out docInfo ) && docInfo.IdToObjectTable.ContainsKey( id ) )
			{
				return docInfo.IdToObjectTable[id];
			}
			return null;
		}

		private string GetStreamName( IStreamedObject obj, string id )
		{
			//Should not throw
			var typeInfo = PimTypeInfo.FromType( obj.GetType() );
			// Entry names have the form "Streams/<id><suffix>", with the suffix taken from the
			// object's type information.
			return ( "Streams/" + id + typeInfo.StreamSuffix );
		}

		#region Backwards compatibility
		private Type GetChildElemTypeFromTypeName( string name )
		{
			switch( name )
			{
			case "ObjectRef":
				return typeof( ProjectObject );
			case "Double":
				return typeof( Double );
			case "Float":
				return typeof( Single );
			case "String":
				return typeof( String );
			case "Integer":
				return typeof( Int32 );
			case "Short":
				return typeof( Int16 );
			case "Bool":
				return typeof( Boolean );
			case "Stream":
				return typeof( IStreamedObject );
			default:
				throw new NotSupportedException( string.Format( "Objects of type: {0} cannot be serialized in the PimDocument.", name ) );
			}
		}
		#endregion

		private string GetChildElemNameFromObjectType( Type type )
		{
			if( type == typeof( ProjectObject ) )
			{
				return "ObjectRef";
			}
			else if( type == typeof( Double ) )
			{
				return "Double";
			}
			else if( type == typeof( Single ) )
			{
				return "Float";
			}
			else if( type == typeof( String ) )
			{
				return "String";
			}
			else if( type == typeof( Int32 ) )
			{
				return "Integer";
			}
			else if( type == typeof( Int16 ) )
			{
				return "Short";
			}
			else if( type == typeof( Boolean ) )
			{
				return "Bool";
			}
			else if( type == typeof( IStreamedObject ) )
			{
				return "Stream";
			}
			throw new NotSupportedException( string.Format( "Objects of type: {0} cannot be serialized in the PimDocument.",
															type.AssemblyQualifiedName ) );
		}

		private string GetChildElemNameFromObjectType( Object elemObj )
		{
			if( elemObj == null )
			{
				return "ObjectRef";
			}
			if( elemObj is ProjectObject )
			{
				return "ObjectRef";
			}
			else if( elemObj is Double )
			{
				return "Double";
			}
			else if( elemObj is Single )
			{
				return "Float";
			}
			else if( elemObj is String )
			{
				return "String";
			}
			else if( elemObj is Int32 )
			{
				return "Integer";
			}
			else if( elemObj is Int16 )
			{
				return "Short";
			}
			else if( elemObj is Boolean )
			{
				return "Bool";
			}
			else if( elemObj is IStreamedObject )
			{
				return "Stream";
			}
			else if( PimTypeInfo.FromType( elemObj.GetType() ) is PimTypeInfo info && info.Class == PimTypeInfo.TypeClass.Record )
			{
				return "Element";
			}
			throw new NotSupportedException( string.Format( "Objects of type: {0} cannot be serialized in the PimDocument.",
															elemObj.GetType().AssemblyQualifiedName ) );
		}

		public string GetFailedObjectRefDocPath( ProjectObject obj, string property )
		{
			return _failedObjectRefs.Where( f => f.Object == obj && f.Property == property ).Select( f => f.DocPath ).SingleOrDefault();
		}

		internal Stream GetZipEntry( string name )
		{
			if( _zipArchive != null )
			{
				var entry = _zipArchive.GetEntry( name );
				if( entry != null )
				{
					return entry.Open();
				}
			}
			return null;
		}

		private void CheckCancellation()
		{
			if( _cancellationToken.IsCancellationRequested )
			{
				throw new OperationCanceledException( _cancellationToken );
			}
		}

		#endregion

		public static string CurrentlyLoadingDocument { get; private set; }

		public string FileName
		{
			get
			{
				return _fileName;
			}
			set
			{
				_fileName = value;
			}
		}

		public string OverrideRelativeLocation { get; set; }

		public bool ReadOnly
		{
			get
			{
				// A document is writable exactly while it holds an open file handle.
				return _fileHandle == null;
			}
			set
			{
				// It can only be switched to read-only; setting it to false throws.
				if( !value )
				{
					throw new ArgumentException();
				}
				if( _fileHandle != null )
				{
					_fileHandle.Dispose();
					_fileHandle = null;
				}
			}
		}

		internal bool IsZipFile
		{
			get
			{
				return _isZipFile;
			}
		}

		public void Close()
		{
			if( _fileHandle != null )
			{
				_fileHandle.Close();
				_fileHandle.Dispose();
				_fileHandle = null;
			}

			// Unless KeepAutoSaveOnClose is set, closing discards any auto-save written during
			// this session, so a crash is the only case where the .rsautosave file survives for
			// CheckAutoSave to offer.
			if( !PimDocument.KeepAutoSaveOnClose )
			{
				DeleteAutoSaveFile();
			}

			PimDocumentManager.RemoveDocument( this );
		}

		public static async Task<PimDocument> LoadAsync( string fileName, string docType, bool readOnly, bool allowExisting, Guid? requiredGuid, CancellationToken cancellationToken,
			ProgressNotification progressDelegate, double progressStart, double progressEnd )
		{
			PimDocument pdoc;
			//Check for already opened document
			if( allowExisting )
			{
				// A match by file name is reused only when its document type is also the same.
				pdoc = PimDocumentManager.FindLoadedDocument( string.Empty, fileName, string.Empty );
				if( pdoc != null && pdoc.DocumentType == docType )
				{
					// The requested document is already loaded, just return it.
					return pdoc;
				}
			}

			Project.RaiseBeforeLoadProjectFile( fileName );

			pdoc = new PimDocument();
			pdoc._externalProgress = progressDelegate;
			pdoc._progressStart = progressStart;
			pdoc._progressEnd = progressEnd;
			pdoc._curProgress = progressStart;
			pdoc._cancellationToken = cancellationToken;
			// The previous value is restored afterwards, so nested loads of referenced documents
			// report the innermost file.
			var prevDoc = CurrentlyLoadingDocument;
			CurrentlyLoadingDocument = fileName;
			try
			{
				await pdoc.InternalLoadAsync( fileName, docType, readOnly, requiredGuid );
			}
			finally
			{
				CurrentlyLoadingDocument = prevDoc;
			}

			if( progressDelegate != null )
			{
				progressDelegate( progressEnd );
			}
			// A load that finds no root object returns null and is not registered.
			if( pdoc.RootObject == null )
			{
				//We failed to open the document
				return null;
			}
			PimDocumentManager.AddDocument( pdoc );
			pdoc.RootObject.OpenDocument = pdoc;
			pdoc.RootObject.IsNew = false;

			return pdoc;
		}

		//Wrapper method to interleave with the file locking dialog
		private async Task InternalLoadAsync( string fileName, string docType, bool readOnly, Guid? requiredGuid )
		{
			if( _externalProgress != null )
			{
				_externalProgress( _curProgress );
			}

			if( !readOnly )
			{
				CheckAutoSave( fileName );
			}

			try
			{
				//The options at this point are;
				// * Open for editing and allow only read access for others
				// * Open for reading and allow any other access
				_fileHandle = File.Open( fileName, FileMode.Open, readOnly ? FileAccess.Read : FileAccess.ReadWrite, readOnly ? FileShare.ReadWrite | FileShare.Delete : FileShare.Read );
			}
			catch( IOException ioException )
			{
				// Only a plain IOException, such as a sharing violation, is treated as a lock;
				// subclasses such as FileNotFoundException are rethrown unchanged.
				if( ioException.GetType() == typeof( IOException ) )
				{
					bool actionTaken;
					if( !readOnly && Project.RaiseProjectFileLocked( fileName, out actionTaken ) )
					{
						if( actionTaken )
						{
							throw new OperationCanceledException();
						}
						else
						{
							// If the handler declines to act, the file is opened again as
							// read-only.
							await InternalLoadAsync( fileName, docType, true, requiredGuid );
							return;
						}
					}
					throw new UnauthorizedAccessException( ioException.Message, ioException );
				}
				throw;
			}
			_fileName = fileName;
			var fileFormat = PimFileFormatChecker.GetFileFormat( _fileHandle );
			_isZipFile = fileFormat == PimFileFormat.Zip;
			// Undo recording is suspended while stations and referenced documents load, and the
			// undo history is cleared afterwards.
			bool suspendUndo = ( ( docType == "Station" ) || requiredGuid != null );
			if( suspendUndo )
			{
				UndoManager.SuspendDeltaState();
			}

			try
			{
				if( _isZipFile )
				{
					await LoadZipAsync( _fileHandle, _fileHandle.Length, docType, readOnly, requiredGuid );
				}
				else
				{
					await LoadStorageAsync( fileName, docType, requiredGuid );
				}
			}
			catch( OperationCanceledException )
			{
				_fileHandle.Close();
				if( _rootObject != null )
				{
					_rootObject.Close();
				}
				throw;
			}
			catch
			{
				// Any other failure (wrong document type, parse error, GUID mismatch, missing
				// reference) also releases the file, so it is not left locked.
				_fileHandle.Close();
				throw;
			}
			finally
			{
				if( suspendUndo )
				{
					UndoManager.ResumeDeltaState();
					UndoManager.Clear();
				}
			}
			// Read-only documents give up their handle once loaded, which makes ReadOnly true.
			if( readOnly )
			{
				_fileHandle.Dispose();
				_fileHandle = null;
			}
		}

		private void CheckAutoSave( string fileName )
		{
			if( !File.Exists( fileName ) )
			{
				//No existing document, no auto-save file expected
				return;
			}
			string autoSaveName = GetAutoSaveFileName( fileName );
			if( !File.Exists( autoSaveName ) )
			{
				//No auto-save for file, we're done
				return;
			}

			//Ack the user
			bool cancel, repair;
			Project.RaiseAutoSaveAvailable( this, out cancel, out repair );
			if( cancel )
			{
				throw new OperationCanceledException();
			}
			// Repair extracts the original file, then the auto-save over it, and zips the result
			// in place of the original; the original file is kept as ".bak".
			if( repair )
			{
				string repairFolder = fileName + "_repair";

				//Extract the archive to a working directory, overwritten by autosave if
				//equal entries exist
				ExtractArchive( fileName, repairFolder );

				ExtractArchive( autoSaveName, repairFolder );

				//Swap files, if the save succeeds the original file becomes the new auto save file
				if( File.Exists( fileName + ".bak" ) )
				{
					File.Delete( fileName + ".bak" );
				}
				File.Move( fileName, fileName + ".bak" );
				//Overwrite the original, we assume that this will work
				System.IO.Compression.ZipFile.CreateFromDirectory( repairFolder, fileName, System.IO.Compression.CompressionLevel.Optimal, includeBaseDirectory: false, entryNameEncoding: new BackwardToForwardSlashEncoder() );
				try
				{
					Directory.Delete( repairFolder, true );
					File.Delete( autoSaveName );
				}
				catch
				{
				}
			}
			else //Just discard auto-save
			{
				try
				{
					File.Delete( autoSaveName );
				}
				catch
				{
				}
			}
		}

		private static void ExtractArchive( string archiveName, string targetFolder )
		{
			string baseFolder = Path.GetFullPath( targetFolder ).TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar ) + Path.DirectorySeparatorChar;
			using( ZipFile zipFile = ZipFile.Read( archiveName ) )
			{
				foreach( ZipEntry entry in zipFile )
				{
					// Each entry's target path must stay inside the target folder; names that
					// resolve outside it stop the extraction.
					string targetPath = Path.GetFullPath( Path.Combine( baseFolder, entry.FileName ) );
					if( !targetPath.StartsWith( baseFolder, StringComparison.OrdinalIgnoreCase ) )
					{
						throw new IOException( "Invalid archive entry name: " + entry.FileName );
					}
					entry.Extract( targetFolder, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently );
				}
			}
		}

		private void LoadStorageStream( IStreamedObject streamedObj, string streamId, XElement elem )
		{
			PimStream storageStream = _comStorage.OpenSubStream( streamId );
			double streamProgressDelta = CalcProgressDelta( storageStream.Length );

			var compAttr = elem.Attribute( "Compression" );
			if( compAttr != null && compAttr.Value == "Deflate" )
			{
				long origSize = Int64.Parse( elem.Attribute( "Size" ).Value );
				//Read dummy zip header
				byte[] tmp = new byte[2];
				storageStream.Read( tmp, 0, 2 );
				DeflateStream dStream = new DeflateStream( storageStream, CompressionMode.Decompress, false );
				streamedObj.Load( this, dStream, origSize, _externalProgress, _curProgress, _curProgress + streamProgressDelta );
			}
			else
			{
				streamedObj.Load( this, storageStream, storageStream.Length, _externalProgress, _curProgress, _curProgress + streamProgressDelta );
			}
			_curProgress += streamProgressDelta;
			storageStream.Dispose();
		}

		public void Rename( string newFileName )
		{
			if( _fileHandle == null )
			{
				// Just rename the string, the new name
				// will be real when we save "for real"
				_fileName = newFileName;
				return;
			}

			try
			{
				_fileHandle.Dispose();
				_fileHandle = null;

				// The file must be closed before it can be moved; it is then reopened under the
				// new name to keep the lock.
				File.Move( _fileName, newFileName );
				_fileName = newFileName;
				_fileHandle = File.Open( newFileName, FileMode.Open, FileAccess.Write, FileShare.Read );
			}
			catch( Exception e )
			{
				ApplicationLogger.LogException( e );
				// The document takes its lock back on the file under the name it now has, and the
				// caller learns that the rename failed.
				_fileHandle = File.Open( _fileName, FileMode.Open, FileAccess.Write, FileShare.Read );
				throw;
			}
		}

		public void Save()
		{
			if( String.IsNullOrEmpty( _fileName ) )
			{
				throw new InvalidOperationException();
			}
			if( ReadOnly )
			{
				throw new UnauthorizedAccessException( "Document is read-only" );
			}
			// Incremental save only works on a zip document whose entries match the in-memory
			// state; anything else goes through a full SaveAs onto the same file name.
			if( !_isZipFile || _forceFullSave )
			{
				//Currently we're not supporting incremental saves on old format files, or when
				//saving a document that has been marked to use a full save e.g. an old format file
				_forceFullSave = false;
				SaveAs( _fileName, false );
			}
			else
			{
				_clearStreamDirtyFlags = true;
				_touchedStreams = new HashSet<IStreamedObject>();
				_saveMode = PimSaveMode.Save;

				// DotNetZip must open the file by name and rewrite it, so our own handle is
				// released first and restored in the finally block.
				_fileHandle.Dispose();
				_fileHandle = null;
				try
				{
					using( ZipFile zipFile = _zipFile = new ZipFile( _fileName ) )
					{
						_zipFile.CompressionLevel = (CompressionLevel)PimDocument.CompressionLevel;
						_zipFile.UseZip64WhenSaving = Ionic.Zip.Zip64Option.AsNecessary;

						//Move all the autosave streams to the main archive
						foreach( var zipEntry in _zipFile.Where( ze => ze.FileName.StartsWith( "AutoSave/Streams/" ) ).ToList() )
						{
							// Strips the 9-character "AutoSave/" prefix, so
							// "AutoSave/Streams/abc.bin" becomes "Streams/abc.bin", replacing any
							// entry of the same name that is already in the main archive.
							var name = zipEntry.FileName.Substring( 9 );
							if( _zipFile[name] != null )
							{
								_zipFile.RemoveEntry( name );
							}
							zipEntry.FileName = name;
						}

						//Remove all the autosave data
						var autoSaveEntries = _zipFile.Where( ze => ze.FileName.StartsWith( "AutoSave/" ) ).ToList();
						_zipFile.RemoveEntries( autoSaveEntries );

						//Add Pim xml file (I.e. update it)
						var stream = new MemoryStream();
						var wr = new XmlTextWriter( stream, Encoding.UTF8 );
						SaveXml( wr, _docType );
						wr.Close();
						if( _zipFile["PIM.xml"] != null )
						{
							_zipFile.RemoveEntry( "PIM.xml" );
						}
						_zipFile.AddEntry( "PIM.xml", stream.ToArray() );

						// Save the streamed objects that are not the same any longer
						foreach( var strObj in _streamObjToId.Keys.Except( _touchedStreams ).Select( s => new { Obj = s, Id = _streamObjToId[s] } ).ToArray() )
						{
							//strObj is no longer touched and should be removed from the archive
							var entryFilename = GetStreamName( strObj.Obj, strObj.Id );
							if( _zipFile[entryFilename] != null )
							{
								_zipFile.RemoveEntry( entryFilename );
							}
							_streamObjToId.Remove( strObj.Obj );

							//Since the stream will not be read any more we can dispose it as well
							var disposable = strObj.Obj as IDisposable;
							if( disposable != null && strObj.Obj.DisposeIfUnused )
							{
								disposable.Dispose();
							}
						}

						//Work around a bug in ZipFile.Save when used with parallel deflate and few items added/removed
						//When doing this kind of save Save() actually performs saves all entries where IsDirty is true
						//when calling _ProcessSaveTask, this should work if more than one worker thread is ready at that 
						//time, but it will not work if only one or two entries are dirty
						//Disable the parallel deflate threshold in this case
						//Bug id: 486316
						if( _streamObjToId.Count < 5000 )
						{
							_zipFile.ParallelDeflateThreshold = 0;
						}

						//Save the metadata
						SaveMetaData();

						_zipFile.Save();
					}
				}
				finally
				{
					// The handle is reopened even if the save throws, so the document keeps its
					// lock on the file and stays writable (ReadOnly is false only while
					// _fileHandle is set).
					_fileHandle = File.Open( _fileName, FileMode.Open, FileAccess.Write, FileShare.Read );
					_zipFile = null;
					_touchedStreams = null;
					_saveMode = PimSaveMode.None;
				}
				//Successful save, remove auto save file (if any)
				DeleteAutoSaveFile();
			}
		}

		public void SaveAs( string fileName, bool copy )
		{
			// A failed save takes back the lock on the document's own file.
			bool releasedHandle = !copy && _fileHandle != null;
			if( releasedHandle )
			{
				_fileHandle.Dispose();
				_fileHandle = null;
			}

			// A copy must not mark streams clean, otherwise the next Save of the real file would
			// skip streams that were only written into the copy.
			_clearStreamDirtyFlags = !copy; //Do not mark streams clean if this is a copy save

			FileStream fileHandle;
			try
			{
				fileHandle = File.Open( fileName, FileMode.Create, FileAccess.Write, FileShare.Read );
			}
			catch( IOException ioException )
			{
				if( ioException.GetType() == typeof( IOException ) )
				{
					throw new UnauthorizedAccessException( ioException.Message, ioException );
				}
				throw;
			}

			// Reference document ids and stream ids are rebuilt from scratch, so a full save
			// produces a self-contained archive whose ids do not depend on the previous file.
			_nextRefDocId = 1;
			_streamObjToId.Clear();
			_saveMode = PimSaveMode.SaveAs;

			string oldName = _fileName;
			_fileName = fileName;
			IsSavingCopy = copy;
			// _forceFullSave stays set after a copy, so the next Save of the original also
			// rewrites everything instead of reusing stream ids that now belong to the copy's
			// layout.
			if( copy )
			{
				//No incremental saves when saving copies, this will create a new complete zip
				//with unique stream entries
				_forceFullSave = true;
			}

			try
			{
				using( ZipFile zipFile = _zipFile = new ZipFile() )
				{
					_zipFile.CodecBufferSize = 1048576;
					_zipFile.CompressionLevel = (CompressionLevel)PimDocument.CompressionLevel;
					_zipFile.UseZip64WhenSaving = Ionic.Zip.Zip64Option.AsNecessary;

					//Add PIM xml entry
					var stream = new MemoryStream();
					var wr = new XmlTextWriter( stream, Encoding.UTF8 );
					SaveXml( wr, _docType );
					wr.Close();
					_zipFile.AddEntry( "PIM.xml", stream.ToArray() );

					//Save metadata
					SaveMetaData();

					if( ConfigurationManager.AppSettings["ParallelDeflate"] == "disabled" )
					{
						_zipFile.ParallelDeflateThreshold = -1;
					}
					else if( _streamObjToId.Count < 5000 )
					{
						//Work around ZipFile bug: Disable multi threaded save if we have too few entries
						//See bug desc. in PimDocument.Save for details
						_zipFile.ParallelDeflateThreshold = 0;
					}

					//Save it all as one zip file
					fileHandle.SetLength( 0 );
					_zipFile.Save( fileHandle );
					fileHandle.Flush();
				}
			}
			catch
			{
				// The new file is released and the document is left as it was: its old name, no save
				// in progress, and its lock on its own file. The stream ids were dropped above, so the
				// next Save is a full one.
				fileHandle.Dispose();
				_zipFile = null;
				_fileName = oldName;
				IsSavingCopy = false;
				_saveMode = PimSaveMode.None;
				_forceFullSave = true;
				if( releasedHandle )
				{
					_fileHandle = File.Open( oldName, FileMode.Open, FileAccess.Write, FileShare.Read );
				}
				throw;
			}
			_zipFile = null;

			// For a copy, the document keeps pointing at its original file name and handle; only a
			// non-copy save adopts the new file.
			if( copy )
			{
				fileHandle.Dispose();
				_fileName = oldName;
			}
			else
			{
				_fileHandle = fileHandle;
				_isZipFile = true;
			}
			IsSavingCopy = false;
			_saveMode = PimSaveMode.None;

			if( !copy )
			{
				//Old auto save file should not be applicable any longer
				DeleteAutoSaveFile();
			}
		}

		[CLSCompliant( false )]
		public bool AutoSave()
		{
			if( String.IsNullOrEmpty( _fileName ) )
			{
				throw new InvalidOperationException();
			}
			if( ReadOnly )
			{
				throw new UnauthorizedAccessException();
			}
			// Returns false, not an exception, for storage-format files, so the caller can tell
			// that nothing was written.
			if( !_isZipFile )
			{
				//No incremental saves on old format files
				return false;
			}

			_clearStreamDirtyFlags = true;
			// AutoSave writes into a separate .rsautosave archive and never touches the main file;
			// _hasAutoSaveData tells DeleteAutoSaveFile that there is something to clean up.
			_touchedStreams = new HashSet<IStreamedObject>();
			_saveMode = PimSaveMode.AutoSave;
			try
			{
				string autoSaveFileName = GetAutoSaveFileName();

				using( ZipFile zipFile = _zipFile = new ZipFile( autoSaveFileName ) )
				{
					_zipFile.CompressionLevel = (CompressionLevel)PimDocument.CompressionLevel;
					_zipFile.UseZip64WhenSaving = Ionic.Zip.Zip64Option.AsNecessary;

					//Add Pim xml file (I.e. update it)
					var stream = new MemoryStream();
					var wr = new XmlTextWriter( stream, Encoding.UTF8 );
					SaveXml( wr, _docType );
					wr.Close();
					if( _zipFile["PIM.xml"] != null )
					{
						_zipFile.RemoveEntry( "PIM.xml" );
					}
					_zipFile.AddEntry( "PIM.xml", stream.ToArray() );

					//Save metadata
					SaveMetaData();

					//Workaround ZipFile bug for few number of entries
					if( _streamObjToId.Count < 5000 )
					{
						_zipFile.ParallelDeflateThreshold = 0;
					}

					_zipFile.Save();
				}
			}
			finally
			{
				_zipFile = null;
				_touchedStreams = null;
				// This is set in finally, so even a failed auto-save is treated as possibly having
				// left a file behind.
				_hasAutoSaveData = true;
				_saveMode = PimSaveMode.None;
			}
			return true;
		}

		private void DeleteAutoSaveFile()
		{
			if( !_hasAutoSaveData )
			{
				return;
			}
			var autoSave = GetAutoSaveFileName();
			try
			{
				if( File.Exists( autoSave ) )
				{
					File.Delete( autoSave );
				}
				_hasAutoSaveData = false;
			}
			catch
			{
				//Most likely it already has been removed
			}
		}

		private string GetAutoSaveFileName( string fileName = null )
		{
			fileName = fileName ?? _fileName;
			// The auto-save file sits next to the document under the same name with ".rsautosave",
			// e.g. "cell.rsstn" becomes "cell.rsautosave".
			return Path.Combine( Path.GetDirectoryName( fileName ), Path.GetFileNameWithoutExtension( fileName ) + ".rsautosave" );
		}

		/// <summary>
		/// Writes MetaData.xml, and Preview.png when a preview exists, into the archive being
		/// saved, replacing any entries already there.
		/// </summary>
		private void SaveMetaData()
		{
			//BPV-6500, we can't change the DocumentInfo object from a thread,
			//so save meta-data at this point
			DocumentInfo docInfo = _rootObject.DocumentInfo;
			if( docInfo != null )
			{
				//Write the meta-data

				//Associate the read/write functions to the main zip file
				var stream = new MemoryStream();
				var wr = new XmlTextWriter( stream, System.Text.Encoding.UTF8 );
				wr.WriteStartDocument();
				wr.WriteStartElement( "MetaData" );
				wr.WriteElementString( "Title", docInfo.Title );
				wr.WriteElementString( "Author", docInfo.Author );
				wr.WriteElementString( "Revision", docInfo.Revision );
				wr.WriteElementString( "Comments", docInfo.Comments );
				wr.WriteElementString( "Type", docInfo.Type );
				wr.WriteElementString( "SaveVersion", RobotStudioAPI.Version.ToString() );
				foreach( DocumentHistoryEntry dhe in docInfo.History )
				{
					wr.WriteStartElement( "HistoryEntry" );
					// History times are written as DateTime.ToBinary values, which keep the
					// DateTimeKind.
					wr.WriteElementString( "Time", XmlConvert.ToString( dhe.Time.ToBinary() ) );
					wr.WriteElementString( "User", dhe.User );
					wr.WriteElementString( "Comments", dhe.Comments );
					wr.WriteEndElement();
				}
				wr.WriteEndElement(); // RootElement
				wr.WriteEndDocument();
				wr.Close();
				string entryName = "MetaData.xml";
				if( _zipFile[entryName] != null )
				{
					_zipFile.RemoveEntry( entryName );
				}
				_zipFile.AddEntry( entryName, stream.ToArray() );

				if( docInfo.Preview != null )
				{
					//Save the preview image (if any)
					stream = new MemoryStream();
					docInfo.Preview.Save( stream, System.Drawing.Imaging.ImageFormat.Png );

					entryName = "Preview.png";
					if( _zipFile[entryName] != null )
					{
						_zipFile.RemoveEntry( entryName );
					}
					_zipFile.AddEntry( entryName, stream.ToArray() );
				}
			}
		}

		// Do the save operation
		private void SaveXml( XmlWriter wr, string docType )
		{
			// Reference document ids are handed out lazily by GetRefDocId while objects are
			// written, so the ReferencedDocuments section must be written after the Objects
			// section.
			_mapRefDocIds = new Dictionary<PimDocument, int>();
			// Passing true gives every persistent object without an id a new id from _nextId, so
			// the NextUnusedID written below already covers them.
			_mapIdToObject = GetIdToObjectTable( true );

			// SortedList orders objects by id, so the XML output is stable from one save to the
			// next.
			SortedList sortedList = new SortedList();
			foreach( KeyValuePair<int, ProjectObject> entry in _mapIdToObject )
			{
				sortedList.Add( entry.Key, entry.Value );
			}

			wr.WriteStartDocument();
			wr.WriteStartElement( "PIMDocument", "urn:dravevio-robotics-pim" );
			wr.WriteAttributeString( "DocumentType", docType );
			wr.WriteAttributeString( "Version", _documentVersion.ToString() );
			wr.WriteAttributeString( "SaveVersion", RobotStudioAPI.Version.ToString() );

			// Add a new history entry (removed again below if this is a copy)
			HistoryEntry he = new HistoryEntry();
			he.UserName = Environment.UserName;
			he.Time = DateTime.UtcNow;
			he.Guid = Guid.NewGuid();
			// HighestId is the last id handed out, one less than NextUnusedID; for example _nextId
			// 120 gives HighestID 119.
			he.HighestId = _nextId - 1;
			_historyEntries.Add( he );

			wr.WriteStartElement( "DocumentHistory" );
			foreach( HistoryEntry hist in _historyEntries )
			{
				wr.WriteStartElement( "HistoryEntry" );
				wr.WriteAttributeString( "User", hist.UserName );
				wr.WriteAttributeString( "Time", hist.Time.ToString( "s" ) );
				wr.WriteAttributeString( "GUID", hist.Guid.ToString( "B" ).ToUpperInvariant() );
				wr.WriteAttributeString( "HighestID", hist.HighestId.ToString() );
				wr.WriteEndElement();
			}
			// For a copy the entry is written into the copy's XML but removed from memory, so the
			// original document's history does not change.
			if( IsSavingCopy )
			{
				//Remove the history entry created above
				_historyEntries.RemoveAt( _historyEntries.Count - 1 );
			}
			wr.WriteEndElement(); // DocumentHistory

			wr.WriteStartElement( "RootObject" );
			wr.WriteAttributeString( "ID", _rootObject.PimId.ToString() );
			wr.WriteEndElement();

			//Allow objects to perform operations before
			//saving (i.e. making sizes consistent)
			foreach( DictionaryEntry obj in sortedList )
			{
				( (ProjectObject)obj.Value ).BeforeSave( this );
			}

			wr.WriteStartElement( "Objects" );
			wr.WriteAttributeString( "NextUnusedID", _nextId.ToString() );
			foreach( DictionaryEntry dictObj in sortedList )
			{
				WriteObjectToXml( wr, (ProjectObject)dictObj.Value );
			}
			wr.WriteEndElement(); // Objects

			wr.WriteStartElement( "ReferencedDocuments" );
			//Loop over all registered referenced documents (potentially nested)
			foreach( KeyValuePair<PimDocument, int> refDoc in _mapRefDocIds )
			{
				string directory = Path.GetDirectoryName( _fileName );
				// OverrideRelativeLocation, when set, takes precedence over a relative path
				// computed from this file's folder.
				string relativeLocation = refDoc.Key.OverrideRelativeLocation ?? RelativePathTo( directory, refDoc.Key.FileName );
				// The referenced document's newest history GUID is recorded; LoadXmlAsync later
				// requires the referenced file to contain that GUID.
				Guid guid = refDoc.Key._historyEntries.Last().Guid;
				wr.WriteStartElement( "DocRef" );
				wr.WriteAttributeString( "ID", refDoc.Value.ToString() );
				wr.WriteAttributeString( "DocumentType", refDoc.Key.DocumentType );
				wr.WriteAttributeString( "Location", PimDocumentManager.ApplyPathMappings( refDoc.Key.FileName ) );
				wr.WriteAttributeString( "RelativeLocation", relativeLocation );
				wr.WriteAttributeString( "GUID", guid.ToString( "B" ).ToUpperInvariant() );
				wr.WriteEndElement();
			}
			wr.WriteEndElement(); // ReferencedDocuments

			wr.WriteEndElement();
			wr.WriteEndDocument();

			_mapIdToObject = null;
			_mapRefDocIds = null;
		}

		// Write the object in Xml
		private void WriteObjectToXml( XmlWriter wr, ProjectObject obj )
		{
			PimTypeInfo typeInfo = PimTypeInfo.FromType( obj.GetType() );
			if( typeInfo == null )
			{
				//Can't save objects with no type
				return;
			}
			if( typeInfo.PersistentName == null )
			{
				//Can't save objects with no persistent name
				return;
			}

			wr.WriteStartElement( typeInfo.PersistentName );
			wr.WriteAttributeString( "ID", obj.PimId.ToString() );
			var type = obj.GetType();
			WriteObjectAttributes( wr, type, obj );

			wr.WriteEndElement();
		}

		private void WriteObjectAttributes( XmlWriter wr, Type type, object obj )
		{
			//Should not throw
			var typeInfo = PimTypeInfo.FromType( type );
			if( typeInfo.PimType != null )
			{
				//If there is a pimtype we should save that instead
				obj = typeInfo.PimType.InvokeMember( "op_Implicit", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, new[] { obj } );
				typeInfo = PimTypeInfo.FromType( typeInfo.PimType );
			}
			foreach( PimPropertyTypeInfo prop in typeInfo.Properties )
			{
				if( !prop.Obsolete )
				{
					object fieldValue = prop.Field.GetValue( obj );
					WritePropertyElement( wr, prop.PersistentPropertyName, prop.Field.FieldType, fieldValue );
				}
			}
		}

		private void WritePropertyElement( XmlWriter wr, String elemName, Type type, Object value )
		{
			WritePropertyElement( wr, elemName, type, value, null );
		}

		private void WritePropertyElement( XmlWriter wr, String elemName, Type type, Object value, Type replaceWith )
		{
			PimTypeInfo info = PimTypeInfo.FromType( type );
			wr.WriteStartElement( elemName );
			if( type == typeof( Boolean ) )
			{
				//Booleans do not use the invariant number format
				wr.WriteAttributeString( "Value", ( (Boolean)value ) ? "true" : "false" );
			}
			else if( type.IsPrimitive )
			{
				wr.WriteAttributeString( "Value", value != null ? Convert.ToString( value, CultureInfo.InvariantCulture ) : "" );
			}
			else if( type == typeof( String ) )
			{
				wr.WriteAttributeString( "Value", value != null ? (String)value : "" );
			}
			else if( info != null && info.Class == PimTypeInfo.TypeClass.ProjectObject )
			{
				var obj = (ProjectObject)value;
				// A reference inside this project is written with DocID "-1", which the loader
				// treats as a local reference.
				if( obj == null || obj.ContainingProject == _rootObject )
				{
					//If it is a null ref, or a local ref, write the null/local docId
					wr.WriteAttributeString( "DocID", _nullStreamId );
				}
				else
				{

					if( obj.ContainingProject != null )
					{
						var refDocId = GetRefDocId( obj );
						// GetRefDocId returns -1 for unsaved or Station documents; writing -1 then
						// makes the loader treat the reference as local.
						if( refDocId == -1 )
						{
							ApplicationLogger.LogError( "Tried to save reference to an object that belongs to a nonpersisted project: " + type.Name + "->" + obj.GetType().Name );
						}
						wr.WriteAttributeString( "DocID", refDocId.ToString() );
					}
					else
					{
						//We don't print the exception stack trace otherwise it's ending up in the front end log
						//The call stack will cause endless unit test and xml validation failures which aren't really useful.
						ApplicationLogger.LogError( "Tried to save reference to an object that does not belong to a project: " + type.Name + "->" + obj.GetType().Name );
						//Write a null-ref because any other references to this object will most likely
						//either be broken, or point to the standard table etc.
						wr.WriteAttributeString( "DocID", _nullStreamId );
						// Clearing value makes the ID below "-1" too, so the loader returns null
						// for this reference instead of resolving the wrong object.
						value = null;
					}
				}
				if( value == null )
				{
					//If this is null, write null ID too
					wr.WriteAttributeString( "ID", _nullStreamId );
				}
				else
				{
					wr.WriteAttributeString( "ID", obj.PimId.ToString() );
				}
			}
			else if( type.IsGenericType && ( type.GetGenericTypeDefinition() == typeof( CmMap<,> ) ) )
			{
				if( value != null )
				{
					Type[] elemTypes = type.GetGenericArguments();
					Type keyType = elemTypes[0];
					Type valueType = elemTypes[1];
					IDictionaryEnumerator dictEnum = ( (IEnumerable)value ).GetEnumerator() as IDictionaryEnumerator;
					while( dictEnum.MoveNext() )
					{
						DictionaryEntry current = dictEnum.Entry;
						string childElemName = "Element";
						// Maps stored under the property name "Attributes" use "Attribute" as the
						// child element name, to keep the format older files use.
						if( elemName == "Attributes" ) //Backwards compatability code
						{
							childElemName = "Attribute";
						}
						wr.WriteStartElement( childElemName );
						WritePropertyElement( wr, "Key", keyType, current.Key );
						WritePropertyElement( wr, "Value", valueType, current.Value );
						wr.WriteEndElement();
					}
				}
			}
			else if( type.IsGenericType && ( type.GetGenericTypeDefinition() == typeof( CmList<> ) )
					 || type.IsArray )
			{
				if( value != null )
				{
					// Note: valid for both CmList<T> and T[] (T: generic parameter)
					if( elemName == "Array" )
					{
						Type elemArrayType = value.GetType().GetElementType();

						string arrayElementName;
						if( elemArrayType == typeof( ProjectObject ) )
						{
							arrayElementName = "ObjectRef";
						}
						else
						{
							var pimTypeInfo = PimTypeInfo.FromType( elemArrayType );
							if( pimTypeInfo != null )
							{
								arrayElementName = pimTypeInfo.PersistentName;
								if( string.IsNullOrEmpty( arrayElementName ) )
								{
									var underlyingPimTypeInfo = PimTypeInfo.FromType( pimTypeInfo.PimType );
									if( underlyingPimTypeInfo != null )
									{
										//If we need to fetch the underlying type
										arrayElementName = underlyingPimTypeInfo.PersistentName;
									}
								}
							}
							else
							{
								arrayElementName = GetChildElemNameFromObjectType( elemArrayType );
							}
						}

						wr.WriteAttributeString( "elemType", arrayElementName );
					}
					foreach( Object elemObj in ( value as IEnumerable ) )
					{
						// Null list elements are skipped, so the list read back has fewer items
						// than the list that was written.
						if( elemObj != null )
						{
							string childElemName = GetChildElemNameFromObjectType( elemObj ); //Works for object type as well
							WritePropertyElement( wr, childElemName, elemObj.GetType(), elemObj );
						}
					}
				}
			}
			else if( info != null && info.Class == PimTypeInfo.TypeClass.Record )
			{
				if( value != null )
				{
					if( replaceWith != null )
					{
						Object repl = replaceWith.InvokeMember( "op_Implicit", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, new object[] { value } );
						WriteObjectAttributes( wr, replaceWith, repl );
					}
					else
					{
						if( elemName == "Element" )
						{
							string persistentTypeName = info.PersistentName;
							if( string.IsNullOrEmpty( persistentTypeName ) )
							{
								var persistentInfo = PimTypeInfo.FromType( info.PimType );
								if( persistentInfo != null )
								{
									persistentTypeName = persistentInfo.PersistentName;
								}
							}
							if( persistentTypeName != null )
							{
								wr.WriteAttributeString( "type", persistentTypeName );
							}
						}
						WriteObjectAttributes( wr, type, value );
					}
				}
			}
			else if( info != null && info.Class == PimTypeInfo.TypeClass.StreamedObject )
			{
				WriteStreamedObject( wr, type, value, info );
			}
			// Backwards compatability code section
			else if( type == typeof( object ) )
			{
				string childElemName;
				if( value != null && value.GetType().IsArray )
				{
					childElemName = "Array";
				}
				else
				{
					childElemName = GetChildElemNameFromObjectType( value ); //Works for object type as well
				}
				Type valueType = ( value != null ) ? value.GetType() : typeof( ProjectObject ); //Just default to some type
				WritePropertyElement( wr, childElemName, valueType, value );
				// End of backwards compatability code section
			}
			else if( type.GetTypeInfo().IsEnum )
			{
				// Enums are written as their integer value, and the loader reads them back with
				// Int32.Parse.
				string enumString = Convert.ToInt32( value, CultureInfo.InvariantCulture ).ToString();
				wr.WriteAttributeString( "Value", enumString );
			}
			else
			{
				wr.WriteAttributeString( "Value", value != null ? Convert.ToString( value, CultureInfo.InvariantCulture ) : "" );
			}
			wr.WriteEndElement();
		}

		private void WriteStreamedObject( XmlWriter wr, Type type, object value, PimTypeInfo pimTypeInfo )
		{
			if( value == null || !pimTypeInfo.StreamEnabled )
			{
				wr.WriteAttributeString( "StreamID", _nullStreamId );
				return;
			}

			IStreamedObject streamObj = (IStreamedObject)value;
			// _touchedStreams is non-null only during Save and AutoSave; SaveAs leaves it null and
			// does no bookkeeping of untouched streams.
			if( _touchedStreams != null )
			{
				_touchedStreams.Add( streamObj ); // Mark as an existing entry
			}

			string streamId;
			// An object with no recorded id writes the null id "-1" unless saveIt below assigns a
			// new one.
			if( _streamObjToId.ContainsKey( streamObj ) )
			{
				streamId = _streamObjToId[streamObj];
			}
			else
			{
				streamId = _nullStreamId;
			}

			//Get the existing stream for this object (if any)
			string streamName = streamId != _nullStreamId ? GetStreamName( streamObj, streamId ) : null;
			ZipEntry zipEntry = streamName != null ? _zipFile[streamName] : null;

			//Check whether we need to save this object (again)
			//1) If this a SaveAs operation we need to save all now, the document is being reconstructed
			//2) If this is a Save operation and this stream is dirty or not in the original document we need to save it now
			//3) If this is a AutoSave existing dirty streams and all new streams needs to be saved
			bool saveIt = false;
			// In Save mode a stream is rewritten when dirty or missing from the archive; in
			// AutoSave mode it is rewritten when dirty or never saved before, because the
			// auto-save archive starts without the main file's streams.
			switch( _saveMode )
			{
			case PimSaveMode.SaveAs:
				{
					//Always save the full document in SaveAs (CopyAs) mode
					saveIt = true;
				}
				break;
			case PimSaveMode.Save:
				{
					saveIt = streamObj.IsDirty || zipEntry == null;
				}
				break;
			case PimSaveMode.AutoSave:
				{
					saveIt = streamObj.IsDirty || !_streamObjToId.ContainsKey( streamObj );
				}
				break;
			}

			if( saveIt )
			{
				// Once a stream has been written only into the auto-save archive, the main archive
				// no longer has a current copy of it, so the next Save must be a full one.
				if( _saveMode == PimSaveMode.AutoSave )
				{
					//The auto save file is not incremental, the entire document state is saved
					//Mark next save operation to be a full save
					_forceFullSave = true;
				}

				// New streams get a fresh GUID-based id, written in the "N" format (32 hex digits,
				// no dashes), which also becomes the entry name "Streams/<id><suffix>".
				if( streamId == _nullStreamId )
				{
					streamId = CreateStreamId();
					streamName = GetStreamName( streamObj, streamId );
				}
				//Remove the entry in the original document (if any)
				if( zipEntry != null )
				{
					_zipFile.RemoveEntry( zipEntry );
				}

				// Delay-saved streams are serialized only when ZipFile.Save runs, so they must
				// still be readable at that point; other streams are copied into memory now.
				if( streamObj.CanDelaySave )
				{
					//Use write delegate, since the stream object can read the stream as late as at Save()
					_zipFile.AddEntry( streamName, ( entryName, stream ) =>
					{
						streamObj.Save( stream, _clearStreamDirtyFlags );
					} );
				}
				else
				{
					//The stream may be deleted/changed once this function returns, so
					//we need to save this stream immediately
					using( MemoryStream stream = new MemoryStream() )
					{
						streamObj.Save( stream, _clearStreamDirtyFlags );
						_zipFile.AddEntry( streamName, stream.ToArray() );
					}
				}
				//Store the id of the newly saved entry, it will be checked on the next save
				//to see if it can be recycled
				_streamObjToId[streamObj] = streamId;
			}

			var attributes = type.GetCustomAttributes( typeof( PersistentStreamAttribute ), true );
			var attr = attributes != null && attributes.Length > 0
				? (PersistentStreamAttribute)attributes[0] : null;
			wr.WriteAttributeString( "StreamType", attr.StreamType );
			wr.WriteAttributeString( "StreamID", streamId );
		}

		private string CreateStreamId()
		{
			return Guid.NewGuid().ToString("N");
		}

		private async Task LoadStorageAsync( string fileName, string docType, Guid? requiredGuid )
		{
			using( _comStorage = new PimStorage() )
			{
				_comStorage.Open( fileName );
				_totalSize = _fileHandle.Length;

				using( PimStream pimStream = _comStorage.OpenSubStream( "PIM.xml" ) )
				{
					await LoadXmlAsync( pimStream, docType, pimStream.Length, _totalSize, requiredGuid );
				}

				if( _rootObject != null )
				{
					var info = ComPropertyStorage.FromStorage( _comStorage.RootStorage );
					if( info != null )
					{
						_rootObject.DocumentInfo.Populate( info );
					}
				}
			}
			_comStorage = null;
		}

		/// <summary>
		/// Builds a relative path by comparing folder names without regard to case, e.g. from
		/// "C:\a\b" to "C:\a\c\d.x" gives "..\c\d.x"; different roots or no common first part
		/// return toPath unchanged.
		/// </summary>
		private static string RelativePathTo( string fromDirectory, string toPath )
		{
			if( fromDirectory == null )
				throw new ArgumentNullException( "fromDirectory" );
			if( toPath == null )
				throw new ArgumentNullException( "toPath" );

			// Different drives
			if( Path.IsPathRooted( fromDirectory ) && Path.IsPathRooted( toPath ) &&
				String.Compare( Path.GetPathRoot( fromDirectory ), Path.GetPathRoot( toPath ), true ) != 0 )
			{
				return toPath;
			}

			System.Collections.Specialized.StringCollection relativePath = new
				System.Collections.Specialized.StringCollection();
			string[] fromDirectories = fromDirectory.Split( Path.DirectorySeparatorChar );
			string[] toDirectories = toPath.Split( Path.DirectorySeparatorChar );

			int len = Math.Min( fromDirectories.Length, toDirectories.Length );

			int lastCommonRoot = -1;
			int index;
			//find common root
			for( index = 0; index < len; index++ )
			{
				if( String.Compare( fromDirectories[index], toDirectories[index], true ) != 0 )
				{
					break;
				}
				lastCommonRoot = index;
			}
			if( lastCommonRoot == -1 )
			{
				return toPath;
			}

			//add relative folders in from path
			for( index = lastCommonRoot + 1; index < fromDirectories.Length; index++ )
			{
				// Empty parts, e.g. from a trailing separator, add no "..".
				if( fromDirectories[index].Length > 0 )
				{
					relativePath.Add( ".." );
				}
			}

			//add to folders to path
			for( index = lastCommonRoot + 1; index < toDirectories.Length; index++ )
			{
				relativePath.Add( toDirectories[index] );
			}

			//create relative path
			string[] relativePathArray = new string[relativePath.Count];
			relativePath.CopyTo( relativePathArray, 0 );

			return string.Join( Path.DirectorySeparatorChar.ToString(), relativePathArray );
		}

		/// <summary>
		/// Returns the document-local id of the referenced document, adding it to _mapRefDocIds
		/// when first seen; -1 means no external reference can be written.
		/// </summary>
		private int GetRefDocId( ProjectObject po )
		{
			if( po.ContainingProject == null )
			{
				return -1;
			}
			PimDocument doc = po.ContainingProject.PimDocument;
			if( doc == null )
			{
				return -1;
			}
			if( string.IsNullOrEmpty( doc.FileName ) )
			{
				return -1;
			}
			else if( doc.DocumentType == "Station" )
			{
				return -1;
			}
			else
			{
				int id = -1;
				if( !_mapRefDocIds.TryGetValue( doc, out id ) )
				{
					id = _nextRefDocId;
					_nextRefDocId++;
					_mapRefDocIds.Add( doc, id );
				}
				return id;
			}
		}

		private object CreateObject( Type typeToCreate, bool passThis )
		{
			// Value types and objects created without the document use a constructor that takes no
			// arguments; otherwise a non-public constructor that takes this document is required.
			if( !passThis || typeToCreate.GetTypeInfo().IsValueType )
			{
				return Activator.CreateInstance( typeToCreate, true );
			}
			else
			{
				return Activator.CreateInstance(
					typeToCreate,
					BindingFlags.Instance | BindingFlags.NonPublic,
					null,
					new[] { this },
					null );
			}
		}

		/// <summary>
		/// Each worker opens its own read-only ZipArchive, because the shared one is not used from
		/// several threads.
		/// </summary>
		private void StreamLoadThread()
		{
			//If we have type initializers register them for this context/thread
			if( PimTypeManager.OnThreadInit != null )
			{
				PimTypeManager.OnThreadInit();
			}

			//Create a new zip archive in this context
			using( ZipArchive localArchive = new ZipArchive( File.Open( _fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ), ZipArchiveMode.Read, false ) )
			{
				//Loop through all streams in this archive
				while( true )
				{
					if( _cancellationToken.IsCancellationRequested )
					{
						//Yes unsuccessful exit by means of cancel
						break;
					}

					PimStreamLoadInfo obj = null;

					lock( _lock )
					{
						// Workers wait while the list is empty until _streamAddCompleted is set,
						// then exit.
						if( _streamsToLoad.Count == 0 )
						{
							if( _streamAddCompleted )
							{
								break;
							}
							else
							{
								Thread.Sleep( 10 );
								continue;
							}
						}
						// Workers take items from the end of the list.
						int index = _streamsToLoad.Count - 1;
						obj = _streamsToLoad[index];
						_streamsToLoad.RemoveAt( index );
					}
					var zipArchiveEntry = localArchive.GetEntry( obj.FullName );
					PimProgress.PimProgressInternal progressHelper = _parallelProgress.GetProgressHelper();
					var streamProgressDelta = CalcProgressDelta( zipArchiveEntry.CompressedLength );
					using( var stream = zipArchiveEntry.Open() )
					{
						obj.StreamedObject.Load( this, stream, zipArchiveEntry.Length, progressHelper.OnProgress, 0, streamProgressDelta );
					}
					progressHelper.OnProgress( streamProgressDelta );
				}
			}

			//Clear type initializers when exting context (i.e. thread)
			if( PimTypeManager.OnThreadShutdown != null )
			{
				PimTypeManager.OnThreadShutdown();
			}
		}

		/// <summary>
		/// Used only when repair rebuilds an archive from extracted files.
		/// </summary>
		private class BackwardToForwardSlashEncoder : UTF8Encoding
		{
			public override byte[] GetBytes( string s )
			{
				s = s.Replace( "\\", "/" );
				return base.GetBytes( s );
			}
		}

		private void BeforeReadObjectData( long fileSize )
		{
			if( _zipArchive == null )
			{
				return;
			}
			_numStreamLoadThreads = ComputeNumStreamLoadThreads( fileSize );
			_streamsToLoad = new List<PimStreamLoadInfo>();
		}

		private async Task LoadStreamsAsync()
		{
			if( _zipArchive == null )
			{
				//No zip data to load
				return;
			}

			//Create a progress delegate for the helper threads
			_parallelProgress = new PimProgress( _externalProgress, _curProgress );
			List<IGrouping<int, PimStreamLoadInfo>> priSortedStreamsToLoad;
			lock( _lock )
			{
				//Signal that no more streams should be added
				_streamAddCompleted = true;

				//do the prioritized sorting
				priSortedStreamsToLoad = _streamsToLoad.OrderByDescending( s => s.CompressedSize ).GroupBy( s => s.StreamPriority ).OrderByDescending( g => g.Key ).ToList();
			}

			if( PimTypeManager.OnThreadRegionBegin != null )
			{
				PimTypeManager.OnThreadRegionBegin( _numStreamLoadThreads );
			}

			foreach( var list in priSortedStreamsToLoad )
			{
				//here we know all the streams to load
				if( this._numStreamLoadThreads > 0 )
				{
					_streamsToLoad = new List<PimStreamLoadInfo>( list );

					Task[] tasks = new Task[_numStreamLoadThreads];
					for( int i = 0; i < _numStreamLoadThreads; i++ )
					{
						tasks[i] = Task.Factory.StartNew( StreamLoadThread );
					}
					var streamLoadTask = Task.WhenAll( tasks );


					// Progress from the workers is collected here on the calling context every 10
					// ms.
					while( !streamLoadTask.IsCompleted )
					{
						//Show the progress
						_parallelProgress.Report();

						//Wait a bit
						await Task.Delay( 10 );
					}
					// A stream that failed to load on a worker fails the whole load here.
					await streamLoadTask;
				}
			}
			
			if( PimTypeManager.OnThreadRegionEnd != null )
			{
				PimTypeManager.OnThreadRegionEnd();
			}

			//Copy the progress value to the outer context
			_curProgress = _parallelProgress.CurProgress;
			//Remove the reference to the parallel helper to be able to restart a new prallel progress section
			_parallelProgress = null;
		}
		#endregion

		#region Private attributes
		private Project _rootObject;
		private ZipArchive _zipArchive;

		private Dictionary<int, ProjectObject> _mapIdToObject;
		private Dictionary<string, IStreamedObject> _idToStreamObjForLoad = new Dictionary<string, IStreamedObject>();
		private Dictionary<IStreamedObject, string> _streamObjToId = new Dictionary<IStreamedObject, string>();
		private List<HistoryEntry> _historyEntries = new List<HistoryEntry>();
		private Dictionary<int, RefDocInfo> _mapRefDocs;
		private List<FailedObjectRef> _failedObjectRefs = new List<FailedObjectRef>();
		private int _nextRefDocId = 1;
		private const string _nullStreamId = "-1";

		private bool _forceFullSave; // Set to true to force a full save

		//Progress tracking
		private ThreadLocal<PimConvert> _convert = new ThreadLocal<PimConvert>();
		private PimProgress _parallelProgress;
		private ProgressNotification _externalProgress;
		private double _progressStart;
		private double _progressEnd;
		private double _curProgress;
		private long _totalSize;

		private int _nextId;
		private string _docType;
		private int _documentVersion;
		private const int _currentVersion = 5;

		//Multi-threaded load
		private int _numStreamLoadThreads;
		/// <summary>
		/// 16 MiB.
		/// </summary>
		private const long _minMultiThreadLoadSize = 1 << 24;
		private List<PimStreamLoadInfo> _streamsToLoad;
		private object _lock = new object();
		private bool _streamAddCompleted; //Catches multi-threaded corner case
		private CancellationToken _cancellationToken;

		//Backing instance variables for properties
		private string _fileName;
		private FileStream _fileHandle;
		private bool _isZipFile = true;

		//Save members
		private PimStorage _comStorage;
		private ZipFile _zipFile;

		private Dictionary<PimDocument, Int32> _mapRefDocIds;
		private HashSet<IStreamedObject> _touchedStreams;
		private bool _clearStreamDirtyFlags;
		private bool _hasAutoSaveData;
		private PimSaveMode _saveMode;
		#endregion
	}
}
