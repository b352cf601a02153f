/*
 * Wraps a named block of shared memory from the .NET memory-mapped file library. Create opens the
 * mapping under the given name, or makes one of the given size when none exists, and MapView then
 * hands out a stream over a range of it. Create must run before MapView, whose file field is
 * otherwise null.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace MiveRex.MMF
{
	public enum MapAccess
	{
		FileMapAllAccess,
	}

	/// <summary>
	/// A named block of shared memory, created by the service or by this process, whichever
	/// comes first.
	/// </summary>
	public class MemoryMappedFile
	{
		private System.IO.MemoryMappedFiles.MemoryMappedFile file;

		public void Create(UInt32 size, string name)
		{
			file = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateOrOpen(name, size);
		}

		/// <summary>
		/// The view covers size bytes from offset and is read-write; a size of 0 maps from offset
		/// to the end of the mapping.
		/// </summary>
		public MapViewStream MapView(MapAccess access, long offset, long size)
		{
			return new MapViewStream(file.CreateViewStream(offset, size, MemoryMappedFileAccess.ReadWrite));
		}
	}

	/// <summary>
	/// A view of the shared memory, read and written as a stream.
	/// </summary>
	public class MapViewStream : Stream
	{
		private readonly MemoryMappedViewStream view;

		internal MapViewStream(MemoryMappedViewStream view)
		{
			this.view = view;
		}

		public override bool CanRead { get { return true; } }
		public override bool CanSeek { get { return true; } }
		public override bool CanWrite { get { return true; } }
		public override long Length { get { return view.Length; } }

		public override long Position
		{
			get { return view.Position; }
			set { view.Position = value; }
		}

		public override void Flush()
		{
			view.Flush();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return view.Read(buffer, offset, count);
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return view.Seek(offset, origin);
		}

		/// <summary>
		/// A view's length is fixed when MapView creates it, so resizing is refused.
		/// </summary>
		public override void SetLength(long value)
		{
			throw new NotSupportedException("A shared view keeps its size");
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			view.Write(buffer, offset, count);
		}

		/// <summary>
		/// The wrapped view is released only on explicit disposal, not from a finalizer.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
				view.Dispose();
			base.Dispose(disposing);
		}
	}
}
