/*
 * Renders a project to audio by running a separate worker process and checking what it writes.
 * Each render writes a snapshot manifest into a private temporary work directory beside the
 * destination. RunWorkerAsync sends the worker one serialized request line. It then reads standard
 * output as line-based JSON protocol frames, keeps a bounded tail of standard error, and watches
 * for stalls and memory use. All of these report into one shared slot guarded by a lock, where the
 * first failure wins and cancels the run. After a clean exit, each output file's exact size and
 * header are checked before it replaces its destination, and the work directory is deleted in the
 * finally blocks.
 */
using System.Diagnostics;
using System.Text;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using AlsaFen.Engine;
namespace AlsaFen.Core;
/// <summary>
/// RunWorkerAsync calls startInfo once for each worker run, and limits fall back to
/// AudioExportWorkerLimits.Default when null.
/// </summary>
public sealed class IsolatedAudioExport(Func<System.Diagnostics.ProcessStartInfo> startInfo,AudioExportWorkerLimits? limits=null)
{
	internal const long MaxSnapshotBytes=512L*1024*1024;
	internal const int MaxRequestChars=512*1024;
	/// <summary>
	/// MaxLineChars caps both a single stdout protocol line and the stderr tail that is kept, while
	/// MaxOutputChars caps the total characters read from each stream.
	/// </summary>
	internal const int MaxLineChars=8192, MaxOutputChars=16*1024*1024;
	readonly AudioExportWorkerLimits _limits=limits??AudioExportWorkerLimits.Default;
	public async Task RenderAsync(Project project,string path,AudioExportOptions options,
		IProgress<double>? progress=null,CancellationToken cancellation=default,ulong? trackId=null)
	{
		// A given trackId must name a track that has clips, and this is checked before any
		// directory or file is created.
		if(trackId is ulong id&&project.FindTrack(id) is not{HasClips:true})
			throw new ArgumentException("Unknown clip track to render.");
		_limits.Validate();
		// The frame count is computed up front because the worker's "done" frame must match it and
		// it sets the expected output size.
		long frames=options.FrameCount(project);
		cancellation.ThrowIfCancellationRequested();
		path=Path.GetFullPath(path);
		string directory=Path.GetDirectoryName(path)!;Directory.CreateDirectory(directory);
		string token=Guid.NewGuid().ToString("N");
		string work=Path.Combine(directory,".vibedaw-render-"+token+".work");
		// On Unix the work directory is created with owner-only read, write and execute
		// permissions.
		if(OperatingSystem.IsWindows())Directory.CreateDirectory(work);
		else Directory.CreateDirectory(work,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute);
		string output=Path.Combine(work,"rendered.audio");
		string manifest=Path.Combine(work,"project.json");
		try
		{
			await Task.Run(()=>ProjectFile.WriteManifest(manifest,project,
				new(false,0.5,0)),cancellation).ConfigureAwait(false);
			// The size is measured on the written manifest, so an oversized snapshot is rejected
			// only after it has been written; the finally block removes it.
			if(new FileInfo(manifest).Length>MaxSnapshotBytes)
				throw new ArgumentException("Export snapshot exceeds 512 MiB.");
			// Protocol 2 is sent when a single track is rendered and protocol 1 otherwise, and the
			// worker must echo this number in every frame.
			var request=new AudioRenderRequest(trackId.HasValue?2:1,token,manifest,output,options,trackId,null,true);
			await RunWorkerAsync(request,frames,progress,cancellation).ConfigureAwait(false);
			var header=AudioExport.Header(options,frames);
			// Each frame takes two samples of Bits/8 bytes, using integer division. For example,
			// 24-bit audio with 48000 frames gives 48000*2*3 = 288000 bytes plus the header
			// length.
			long expected=header.Length+frames*2L*(options.Bits/8);
			using(var rendered=new FileStream(output,FileMode.Open,FileAccess.Read,FileShare.Read))
			{
				if(rendered.Length!=expected)
					throw new AudioExportWorkerException("verify","Incomplete or unexpected output size.");
				var actual=new byte[header.Length];rendered.ReadExactly(actual);
				if(!actual.AsSpan().SequenceEqual(header))
					throw new AudioExportWorkerException("verify","Output format/header mismatch.");
			}
			// Cancellation is checked once more just before the destination is overwritten, so a
			// cancelled render leaves the existing file in place.
			cancellation.ThrowIfCancellationRequested();File.Move(output,path,true);
		}
		finally{await DeleteWorkAsync(work).ConfigureAwait(false);}
	}
	/// <summary>
	/// All requested outputs come from one worker run using protocol 3, and each one is staged
	/// under a file name derived from its track id and index.
	/// </summary>
	public async Task RenderOutputsAsync(Project project,IReadOnlyList<RenderOutput> outputs,AudioExportOptions options,
		StemTap tap,IProgress<double>? progress=null,CancellationToken cancellation=default)
	{
		AudioExport.ValidateOutputs(project,outputs);_limits.Validate();
		long frames=options.FrameCount(project);cancellation.ThrowIfCancellationRequested();
		string[] paths=[.. outputs.Select(o=>Path.GetFullPath(o.Path))];
		// The work directory sits beside the first output only, and the other destinations may be
		// on different volumes.
		string directory=Path.GetDirectoryName(paths[0])!;
		foreach(string destination in paths)Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
		string token=Guid.NewGuid().ToString("N");
		string work=Path.Combine(directory,".vibedaw-render-"+token+".work");
		if(OperatingSystem.IsWindows())Directory.CreateDirectory(work);
		else Directory.CreateDirectory(work,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute);
		string output=Path.Combine(work,"rendered.audio");string manifest=Path.Combine(work,"project.json");
		try
		{
			await Task.Run(()=>ProjectFile.WriteManifest(manifest,project,new(false,.5,0)),cancellation).ConfigureAwait(false);
			if(new FileInfo(manifest).Length>MaxSnapshotBytes)throw new ArgumentException("Export snapshot exceeds 512 MiB.");
			ulong?[] ids=[.. outputs.Select(o=>o.TrackId)];
			await RunWorkerAsync(new(3,token,manifest,output,options,null,ids,tap==StemTap.PostFader),frames,
				progress,cancellation).ConfigureAwait(false);
			byte[] header=AudioExport.Header(options,frames);
			long expected=header.Length+frames*2L*(options.Bits/8);
			var staged=ids.Select((id,i)=>AudioRenderRequest.OutputFile(work,id,i)).ToArray();
			foreach(string rendered in staged)using(var stream=new FileStream(rendered,FileMode.Open,FileAccess.Read,FileShare.Read))
			{
				if(stream.Length!=expected)throw new AudioExportWorkerException("verify","Incomplete or unexpected output size.");
				var actual=new byte[header.Length];stream.ReadExactly(actual);
				if(!actual.AsSpan().SequenceEqual(header))throw new AudioExportWorkerException("verify","Output format/header mismatch.");
			}
			cancellation.ThrowIfCancellationRequested();
			// A destination with the same path root as the work directory gets a move. Otherwise
			// the file is copied and the staged copy is deleted.
			for(int i=0;i<staged.Length;i++)
				if(Path.GetPathRoot(paths[i])==Path.GetPathRoot(work))File.Move(staged[i],paths[i],true);
				else{File.Copy(staged[i],paths[i],true);File.Delete(staged[i]);}
		}
		finally{await DeleteWorkAsync(work).ConfigureAwait(false);}
	}
	/// <summary>
	/// On Windows, IOException and UnauthorizedAccessException are retried after a 50 ms delay, up
	/// to 40 times, before the next failure propagates. On other systems the first failure
	/// propagates.
	/// </summary>
	static async Task DeleteWorkAsync(string work)
	{
		for(int attempt=0;;attempt++)
			try{if(Directory.Exists(work))Directory.Delete(work,true);break;}
			catch(Exception ex) when((ex is IOException or UnauthorizedAccessException)&&
				OperatingSystem.IsWindows()&&attempt<40)
				{await Task.Delay(50).ConfigureAwait(false);}
	}
	async Task RunWorkerAsync(AudioRenderRequest request,long frames,IProgress<double>? progress,
		CancellationToken cancellation)
	{
		// The gate lock guards failure, stage, activity, lastProgress, done and the stderr tail,
		// which the reader, stderr and monitor tasks share.
		object gate=new();Exception? failure=null;
		using var stop=CancellationTokenSource.CreateLinkedTokenSource(cancellation);
		// readersStop is linked to stop, so a failure or caller cancellation also ends the pending
		// pipe reads.
		using var readersStop=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
		bool done=false;string stage="start";long activity=Stopwatch.GetTimestamp();double lastProgress=-1;
		var info=startInfo();info.ArgumentList.Add(AudioRenderWorker.Argument);
		info.RedirectStandardInput=info.RedirectStandardOutput=info.RedirectStandardError=true;
		var process=new Process{StartInfo=info};process.Start();
		// Only the first recorded error is kept, but every call cancels stop, which ends the wait
		// for exit and leads to the kill.
		void Fail(Exception error)
		{lock(gate)failure??=error;stop.Cancel();}
		void HandleLine(string line)
		{
			const string prefix="NDRENDER ";
			// Lines without the prefix and this run's token are ignored, so stray worker output is
			// skipped.
			string envelope=prefix+request.Token+" ";if(!line.StartsWith(envelope,StringComparison.Ordinal))return;
			try
			{
				var root=System.Text.Json.Nodes.JsonNode.Parse(line[envelope.Length..])!.AsObject();
				if(root["protocol"]?.GetValue<int>()!=request.Protocol)throw new InvalidDataException("Wrong export protocol.");
				double? report=null;
				lock(gate)
				{
					if(done)throw new InvalidDataException("Unexpected frame after completion.");
					switch(root["kind"]?.GetValue<string>())
					{
					case "stage":{string s=root["stage"]!.GetValue<string>();
						if(s is not("load" or "render" or "latency" or "dispose"))throw new InvalidDataException("Unknown render phase.");
						stage=s;activity=Stopwatch.GetTimestamp();break;}
					case "progress":{double v=root["value"]!.GetValue<double>();
						// Progress must be finite, within 0 to 1, and strictly increasing. For
						// example, 0.4 followed by 0.4 fails.
						if(!double.IsFinite(v)||v<0||v>1||v<=lastProgress)throw new InvalidDataException("Invalid render progress.");
						lastProgress=v;activity=Stopwatch.GetTimestamp();report=v;break;}
					case "done":
						var dframes=root["frames"];
						// Completion is accepted only if the frame count matches and the last
						// progress value was exactly 1.
						if(dframes is null||dframes.GetValue<long>()!=frames||lastProgress!=1)throw new InvalidDataException("Incomplete render result.");
						done=true;activity=Stopwatch.GetTimestamp();break;
					case "error":throw new AudioExportWorkerException(stage,root["message"]?.GetValue<string>()??"Worker error.");
					default:throw new InvalidDataException("Unknown export worker response.");
					}
				}
				// Progress is reported outside the lock, so the caller's handler never runs while
				// gate is held.
				if(report is double value)progress?.Report(value);
			}
			catch(Exception error){Fail(error is AudioExportWorkerException?error:new AudioExportWorkerException(stage,error.Message,null,error));}
		}
		async Task DrainAsync()
		{
			// Stdout is read in chunks of 2048 characters. A line longer than MaxLineChars is
			// dropped up to its next newline instead of being parsed.
			try{char[] chunk=new char[2048];var line=new StringBuilder();int total=0;bool discard=false;
				while(await process.StandardOutput.ReadAsync(chunk.AsMemory(),readersStop.Token).ConfigureAwait(false) is var read and >0)
				{
					total+=read;if(total>MaxOutputChars){Fail(new AudioExportWorkerException(stage,"Excessive worker stdout."));return;}
					for(int i=0;i<read;i++)
					{
						char c=chunk[i];
						if(c=='\n'){if(!discard)HandleLine(line.ToString().TrimEnd('\r'));line.Clear();discard=false;}
						else if(!discard)
						{
							if(line.Length>=MaxLineChars){line.Clear();discard=true;}
							else line.Append(c);
						}
					}
				}
				// A final line that has no trailing newline is still handled at end of stream.
				if(line.Length>0&&!discard)HandleLine(line.ToString());}
			catch(OperationCanceledException) when(readersStop.IsCancellationRequested){}
			catch(Exception ex){Fail(new AudioExportWorkerException(stage,ex.Message,null,ex));}
		}
		StringBuilder diagnostic=new();
		async Task DrainStandardErrorAsync()
		{
			try{char[] chunk=new char[2048];long total=0;
				while(await process.StandardError.ReadAsync(chunk.AsMemory(),readersStop.Token).ConfigureAwait(false) is var read and >0)
				{
					// Only the last MaxLineChars characters of stderr are kept, for the exit-code
					// error message.
					lock(gate){diagnostic.Append(chunk,0,read);if(diagnostic.Length>MaxLineChars)diagnostic.Remove(0,diagnostic.Length-MaxLineChars);}
					if((total+=read)>MaxOutputChars){Fail(new AudioExportWorkerException(stage,"Excessive worker stderr."));return;}
				}
			}
			catch(OperationCanceledException)when(readersStop.IsCancellationRequested){}
			catch(Exception ex){Fail(new AudioExportWorkerException(stage,ex.Message,null,ex));}
		}
		async Task MonitorAsync()
		{
			try
			{
				while(!stop.IsCancellationRequested&&!process.HasExited)
				{
					lock(gate)
					{
						// PreparationTimeout applies while the stage is start or load, and
						// RenderStallTimeout applies afterwards. Every accepted frame resets
						// activity.
						var timeout=stage is "start" or "load"?_limits.PreparationTimeout:_limits.RenderStallTimeout;
						if(Stopwatch.GetElapsedTime(activity)>timeout)
							failure??=new AudioExportWorkerException(stage,"Worker stalled/timed out.");
					}
					// A MaxWorkingSetBytes of zero or less turns off the memory check.
					if(_limits.MaxWorkingSetBytes>0)
					{process.Refresh();if(process.WorkingSet64>_limits.MaxWorkingSetBytes)
						Fail(new AudioExportWorkerException(stage,"Worker memory limit exceeded."));}
					// A stall timeout is stored directly in failure rather than through Fail, so
					// stop is cancelled here.
					lock(gate)if(failure is not null)stop.Cancel();
					await Task.Delay(50,stop.Token).ConfigureAwait(false);
				}
			}
			catch(OperationCanceledException)when(stop.IsCancellationRequested){}
			catch(InvalidOperationException)when(process.HasExited){}
			catch(Exception ex){Fail(new AudioExportWorkerException(stage,ex.Message,null,ex));}
		}
		// Closing standard input after the single request line signals to the worker that no more
		// input follows.
		await process.StandardInput.WriteLineAsync(request.Serialize()).ConfigureAwait(false);
		process.StandardInput.Close();
		Task reader=DrainAsync(),errors=DrainStandardErrorAsync(),monitor=MonitorAsync();
		try{await process.WaitForExitAsync(stop.Token).ConfigureAwait(false);}
		catch(OperationCanceledException)
		{
			// After cancellation or a failure, the whole process tree is killed and then awaited
			// without a token, so the process has exited before the readers are joined.
			try{process.Kill(true);}catch(Exception kill){Fail(kill);}
			try{await process.WaitForExitAsync().ConfigureAwait(false);}catch(Exception wait){Fail(wait);}
		}
		catch(Exception error){Fail(error);}
		// Readers are stopped only after exit and after reaching end of output, so output written before exit is read first.
		var drained=Task.WhenAll(reader,errors,monitor);
		// The drain tasks get five seconds after exit before a timeout is recorded as a failure.
		var finished=await Task.WhenAny(drained,Task.Delay(TimeSpan.FromSeconds(5))).ConfigureAwait(false);
		if(finished!=drained)Fail(new AudioExportWorkerException(stage,"Worker pipe drain timeout."));
		stop.Cancel();readersStop.Cancel();
		// A recorded failure takes precedence over caller cancellation, the exit code and the
		// missing-completion check.
		lock(gate)if(failure!=null)throw failure;
		cancellation.ThrowIfCancellationRequested();
		// A nonzero exit reports the stage it reached and the tail of stderr that was kept.
		if(process.ExitCode!=0)throw new AudioExportWorkerException(stage,$"Exited {process.ExitCode}: {diagnostic}");
		if(!done)throw new AudioExportWorkerException(stage,"Worker ended without a protocol response.");
	}
}
