using System;
using System.IO;
using DRAVEVIO.Robotics.RobotStudio;

namespace RobotStudio.API.Persistence
{
	/// <summary>
	/// Base calss for streamsed arrays of items of a given type.
	/// </summary>
	/// <typeparam name="T">The type of item in the array.</typeparam>
	public abstract class ArrayStream<T> : IStreamedObject
	{
		#region IStreamedObject Members

		/// <summary>
		/// Called by the document to load the poject from a storage media.
		/// </summary>
		/// <param name="doc">The document that is requesting the load operation.</param>
		/// <param name="stream">A stream representation of the underlying storage.</param>
		/// <param name="length">The length of the byte stream.</param>
		/// <param name="progress">A progress callback to which the loading progress should be reported.</param>
		/// <param name="progressStart">The progress value at which this load operation start (between 0.0 and 1.0).</param>
		/// <param name="progressEnd">The progress value at which this lod operation ends (between 0.0 and 1.0).</param>
		public void Load(PimDocument doc, Stream stream, long length, ProgressNotification progress, double progressStart, double progressEnd)
		{
            // Trailing bytes that do not fill a whole item are ignored, so a length of 2050 with
            // an ItemSize of 8 gives 256 items and drops 2 bytes.
            long count = length / ItemSize;
			_array = new T[count];
			byte[] buf = new byte[ItemSize];
			for (int i = 0; i < count; ++i)
			{
                // Read may return fewer bytes than asked for, so it is called until the item's bytes
                // are all in buf; a stream that ends first throws.
                int read = 0;
                while (read < ItemSize)
                {
                    int n = stream.Read(buf, read, ItemSize - read);
                    if (n == 0)
                        throw new EndOfStreamException();
                    read += n;
                }
				_array[i] = ParseItem(buf);
                // Progress is reported only every 1000 items, starting at item 0; with count 5000
                // and a range of 0.2 to 0.6, item 1000 reports 0.28.
                if (progress != null && i % 1000 == 0)
                    progress(progressStart + (progressEnd - progressStart) * (double)i / count);
			}
		}

		/// <summary>
		/// Called by the document to store the project in a storage media.
		/// </summary>
		/// <param name="stream">The stream to which the items are written.</param>
		/// <param name="clearDirty">True to clear the dirty state after saving.</param>
		public void Save(Stream stream, bool clearDirty)
		{
			// Items are written back to back with no count or header, so Load derives the count
			// from the stream length and ItemSize alone.
			foreach (T item in _array)
				WriteItem(stream, item);
			if (clearDirty)
				_dirty = false;
		}

		/// <summary>
		/// Retrieves the dirty state of the persisted object.
		/// </summary>
		public bool IsDirty
		{
			get { return _dirty; }
		}

		/// <summary>
		/// Gets a value indicating whether to delay saving the object and save it on demand.
		/// </summary>
		public bool CanDelaySave
		{
			// Saving can be delayed only when there is data to write; an empty array is saved at
			// once.
			get { return _array.Length > 0; }
		}

		/// <summary>
		/// Gets a value indicating that an object can be unloaded and freed from memory when it is no longer referenced,
		/// or false if the object should be loaded, garbage collected or unloaded by the PiM framework as deemed necessary.
		/// </summary>
		public bool DisposeIfUnused
		{
			get
			{
				return true;
			}
		}

		#endregion

		#region Virtual Members

		/// <summary>
		/// Called to parse a byte array into an item of type T.
		/// </summary>
		/// <param name="buf">The buffer holding the item to parse.</param>
		/// <returns>The item built from the parsed data.</returns>
		protected abstract T ParseItem(byte[] buf);

		/// <summary>
		/// Called to write an item to the stream.
		/// </summary>
		/// <param name="stream">The stream to which to write an item.</param>
		/// <param name="item">The item to write.</param>
		protected abstract void WriteItem(Stream stream, T item);

		/// <summary>
		/// Gets the size in bytes of any one item encoded in the stream.
		/// </summary>
		protected abstract int ItemSize { get; }

		#endregion

		#region Public Members

		/// <summary>
		/// Gets or sets the array.
		/// </summary>
		public T[] Array
		{
			get { return _array; }
			// Any assignment marks the object dirty, even when the same array is assigned again;
			// changing elements in place does not.
			set { _array = value; _dirty = true; }
		}

		#endregion

		#region Data Members

		/// <summary>
		/// Starts empty rather than null so Save and CanDelaySave work before any Load or
		/// assignment.
		/// </summary>
		T[] _array = new T[0];
		bool _dirty;

		#endregion
	}
}
