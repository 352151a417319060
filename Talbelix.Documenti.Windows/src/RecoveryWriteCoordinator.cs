namespace Talbelix.Documenti.Windows;
internal sealed class RecoveryWriteCoordinator { private readonly object gate = new(); private Task? worker; private bool closing;
 /// <summary>
 /// Keeps one worker at a time: a requested write awaits the running one, ignoring its failures
 /// except out-of-memory, then loops to start its own; an unrequested write returns false instead.
 /// </summary>
 public async Task<bool> WriteAsync(bool requested,Func<Task> startWorker){ArgumentNullException.ThrowIfNull(startWorker);while(true){Task active;bool started;lock(gate){if(closing)return false;if(worker is{IsCompleted:false}){if(!requested)return false;active=worker;started=false;}else{var task=startWorker();if(task is null)return false;worker=active=task;started=true;}}if(started){await active;return true;}try{await active;}catch(Exception ex) when(ex is not OutOfMemoryException){}}}
 /// <summary>
 /// Later writes return false, and callers can await the last worker started.
 /// </summary>
 public Task BeginClose(){lock(gate){closing=true;return worker??Task.CompletedTask;}}}
