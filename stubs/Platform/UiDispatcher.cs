// Stands in for the Android main looper behind MAUI's IDispatcher / IDispatcherProvider / IDispatcherTimer,
// and for the UI thread's SynchronizationContext: one queue, drained by the host's loop on the UI thread.
using System.Diagnostics;
using Microsoft.Maui.Dispatching;

namespace Platform;

public class UiDispatcher : IDispatcher
{
  readonly Thread _thread;
  readonly object _lock = new();
  readonly Queue<Action> _queue = new();
  readonly List<(TimeSpan Due, Action Action)> _delayed = new();
  readonly List<UiTimer> _timers = new();
  readonly AutoResetEvent _posted = new(false);
  readonly Stopwatch _clock = Stopwatch.StartNew();

  internal UiDispatcher(Thread thread)
  {
    _thread = thread;
  }

  internal TimeSpan Now => _clock.Elapsed;

  public bool IsDispatchRequired => Thread.CurrentThread != _thread;

  public bool Dispatch(Action action)
  {
    lock (_lock)
      _queue.Enqueue(action);
    _posted.Set();
    return true;
  }

  public bool DispatchDelayed(TimeSpan delay, Action action)
  {
    lock (_lock)
      _delayed.Add((Now + delay, action));
    _posted.Set();
    return true;
  }

  public IDispatcherTimer CreateTimer() => new UiTimer(this);

  /// <summary>
  /// Runs queued work, due delayed work and due timers (each timer at most once) on the UI thread until
  /// none is left; true if anything ran. An exception from the work escapes, as it would crash the app.
  /// </summary>
  public bool RunPending()
  {
    if (IsDispatchRequired)
      throw new InvalidOperationException("RunPending must be called on the UI thread (the thread that called StandIns.Install).");
    bool ran = false;
    var fired = new HashSet<UiTimer>();
    for (Action next = TakeNext(fired); next != null; next = TakeNext(fired))
    {
      ran = true;
      next();
    }
    return ran;
  }

  /// <summary>Pumps the queue until done() or the timeout; returns done().</summary>
  public bool RunUntil(Func<bool> done, TimeSpan timeout)
  {
    TimeSpan end = Now + timeout;
    while (!done())
    {
      if (RunPending())
        continue;
      TimeSpan wait = end - Now;
      if (wait <= TimeSpan.Zero)
        return done();
      TimeSpan nextDue = NextDue() - Now;
      if (nextDue < wait)
        wait = nextDue < TimeSpan.Zero ? TimeSpan.Zero : nextDue;
      // Work finishing on other threads may change done() without posting here: look again soon.
      if (wait > TimeSpan.FromMilliseconds(10))
        wait = TimeSpan.FromMilliseconds(10);
      _posted.WaitOne(wait);
    }
    return true;
  }

  Action TakeNext(HashSet<UiTimer> fired)
  {
    lock (_lock)
    {
      if (_queue.Count > 0)
        return _queue.Dequeue();
      TimeSpan now = Now;
      int first = -1;
      for (int i = 0; i < _delayed.Count; i++)
        if (_delayed[i].Due <= now && (first < 0 || _delayed[i].Due < _delayed[first].Due))
          first = i;
      if (first >= 0)
      {
        Action action = _delayed[first].Action;
        _delayed.RemoveAt(first);
        return action;
      }
      foreach (UiTimer timer in _timers)
      {
        if (timer.Due > now || fired.Contains(timer))
          continue;
        fired.Add(timer);
        if (timer.IsRepeating)
          timer.Due = now + timer.Interval;
        else
          timer.Stop();
        return timer.OnTick;
      }
      return null;
    }
  }

  TimeSpan NextDue()
  {
    lock (_lock)
    {
      TimeSpan next = TimeSpan.MaxValue;
      foreach (var item in _delayed)
        if (item.Due < next)
          next = item.Due;
      foreach (UiTimer timer in _timers)
        if (timer.Due < next)
          next = timer.Due;
      return next;
    }
  }

  internal void StartTimer(UiTimer timer)
  {
    lock (_lock)
    {
      timer.Due = Now + timer.Interval;
      if (!_timers.Contains(timer))
        _timers.Add(timer);
    }
    _posted.Set();
  }

  internal void StopTimer(UiTimer timer)
  {
    lock (_lock)
      _timers.Remove(timer);
  }
}

class UiTimer : IDispatcherTimer
{
  readonly UiDispatcher _dispatcher;

  public UiTimer(UiDispatcher dispatcher)
  {
    _dispatcher = dispatcher;
  }

  internal TimeSpan Due { get; set; }

  public TimeSpan Interval { get; set; }
  public bool IsRepeating { get; set; } = true;
  public bool IsRunning { get; private set; }
  public event EventHandler Tick;

  public void Start()
  {
    IsRunning = true;
    _dispatcher.StartTimer(this);
  }

  public void Stop()
  {
    IsRunning = false;
    _dispatcher.StopTimer(this);
  }

  internal void OnTick() => Tick?.Invoke(this, EventArgs.Empty);
}

class UiDispatcherProvider : IDispatcherProvider
{
  // As on Android, only the UI thread has a dispatcher.
  public IDispatcher GetForCurrentThread() => StandIns.Ui.IsDispatchRequired ? null : StandIns.Ui;
}

class UiSynchronizationContext : SynchronizationContext
{
  readonly UiDispatcher _dispatcher;

  public UiSynchronizationContext(UiDispatcher dispatcher)
  {
    _dispatcher = dispatcher;
  }

  public override void Post(SendOrPostCallback d, object state) => _dispatcher.Dispatch(() => d(state));

  public override void Send(SendOrPostCallback d, object state)
  {
    if (!_dispatcher.IsDispatchRequired)
    {
      d(state);
      return;
    }
    using var done = new ManualResetEventSlim();
    Exception error = null;
    _dispatcher.Dispatch(() =>
    {
      try { d(state); }
      catch (Exception e) { error = e; }
      finally { done.Set(); }
    });
    done.Wait();
    if (error != null)
      throw error;
  }

  public override SynchronizationContext CreateCopy() => this;
}
