// Stand-in for the part of Windows PowerShell's hosting API that PowerShell Standard 5.1 (the
// reference this code compiles against) leaves out: Runspace.CreatePipeline and Pipeline. It
// does the work through the PowerShell class on the same runspace.
using System.Collections.ObjectModel;
using System.Management.Automation;

namespace System.Management.Automation.Runspaces
{
	public static class RunspacePipelineExtensions
	{
		public static Pipeline CreatePipeline(this Runspace runspace)
		{
			return new Pipeline(runspace);
		}
	}

	/// <summary>
	/// Commands run in one runspace; the errors they write are read from Error after Invoke.
	/// </summary>
	public class Pipeline : IDisposable
	{
		private readonly PowerShell shell = PowerShell.Create();

		internal Pipeline(Runspace runspace)
		{
			shell.Runspace = runspace;
			Error = new PipelineReader<object>(shell.Streams.Error);
		}

		public PSCommand Commands
		{
			get { return shell.Commands; }
		}

		public PipelineReader<object> Error { get; private set; }

		public Collection<PSObject> Invoke()
		{
			return shell.Invoke();
		}

		public void Stop()
		{
			shell.Stop();
		}

		public void Dispose()
		{
			shell.Dispose();
		}
	}

	/// <summary>
	/// Reads the error records one at a time, each as a PSObject.
	/// </summary>
	public class PipelineReader<T>
	{
		private readonly PSDataCollection<ErrorRecord> records;
		private int position = 0;

		internal PipelineReader(PSDataCollection<ErrorRecord> records)
		{
			this.records = records;
		}

		public int Count
		{
			get { return records.Count - position; }
		}

		public bool EndOfPipeline
		{
			get { return position >= records.Count; }
		}

		public object Read()
		{
			return new PSObject(records[position++]);
		}
	}
}
