/*
 * Nested helpers for LayoutChecks. StageRunner is a timer-driven loop that alternately calls
 * RequestMinimize and ShowMainWindow on a MainForm, timing each restore for six display stages.
 * ExceptionFlattenIterator is a hand-written iterator that turns an exception into a flat sequence
 * of exceptions. FormFactoryCache holds two shared static hooks. The remaining structs are plain
 * accumulators of counts and offender lists for layout audits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Resources;

namespace App;

internal static partial class LayoutChecks {
  /// <summary>
  /// Runs one step per timer tick; OnTick stops the timer first and restarts it only when another
  /// step remains, so ticks never overlap a step in progress.
  /// </summary>
  private sealed class StageRunner {
    public MainForm form;

    /// <summary>
    /// Indexed by stage and written once per stage on cycle 0, so it needs at least six entries.
    /// </summary>
    public long[] attached;

    /// <summary>
    /// results[stage] receives one elapsed time per cycle; each list must exist before the first
    /// tick.
    /// </summary>
    public List<long>[] results;

    public System.Windows.Forms.Timer timer;

    /// <summary>
    /// Chooses what the next tick does: false means minimize, true means restore and measure.
    /// </summary>
    public bool minimized;

    public int cycle;

    public int stage;

    /// <summary>
    /// Each stage takes two ticks per cycle and three cycles, so a full run is 6 × 3 = 18 measured
    /// restores over 36 ticks. Example: stage 2, cycle 2, restore tick stores a time, cycle becomes
    /// 3, resets to 0, stage becomes 3.
    /// </summary>
    internal void OnTick(object sender, EventArgs e) {
      try {
        timer.Stop();
        if (!minimized) {
          if (cycle == 0) {
            // Stage 0 keeps the current display mode; stages 1 to 5 apply the mode equal to the
            // stage number.
            if (stage > 0) {
              form.ApplyDisplayMode(stage);
            }
            attached[stage] = CountControls(form);
          }
          form.RequestMinimize();
          minimized = true;
          timer.Start();
        } else {
          // Only the ShowMainWindow call is timed, not the minimize step or the timer delay.
          Stopwatch stopwatch = Stopwatch.StartNew();
          form.ShowMainWindow();
          stopwatch.Stop();
          results[stage].Add(stopwatch.ElapsedMilliseconds);
          minimized = false;
          int num = cycle;
          cycle = num + 1;
          if (cycle < 3) {
            timer.Start();
          } else {
            cycle = 0;
            num = stage;
            stage = num + 1;
            // After stage 5, display mode 0 is applied before exiting.
            if (stage < 6) {
              timer.Start();
            } else {
              form.ApplyDisplayMode(0);
              form.ExitApplication();
            }
          }
        }
      } catch (Exception value) {
        // Any failure logs the exception type and message and tries to exit; a failing exit is
        // swallowed so nothing escapes the timer event.
        Console.WriteLine(Messages.BUp() + value.GetType().Name + Messages.ad() + value.Message);
        try {
          form.ExitApplication();
        } catch {
        }
      }
    }

    /// <summary>
    /// Event handler that restarts the timer, ignoring any error from Start.
    /// </summary>
    internal void ResumeTimer(object sender, EventArgs e) {
      try {
        timer.Start();
      } catch {
      }
    }
  }

  private struct NativePoint {
    public int x;

    public int y;
  }

  /// <summary>
  /// Yields, for an AggregateException source, the GetInnerExceptions results of each inner
  /// exception in order; otherwise the GetInnerExceptions results of its InnerException if any;
  /// otherwise the source itself once.
  /// </summary>
  private sealed class ExceptionFlattenIterator : IEnumerable<Exception>, IEnumerable, IEnumerator<Exception>, IDisposable, System.Collections.IEnumerator {
    private int state;

    private Exception currentItem;

    /// <summary>
    /// GetEnumerator reuses this instance only on the creating thread and only while state is -2;
    /// otherwise it builds a fresh one.
    /// </summary>
    private int initialThreadId;

    private Exception rootException;

    public Exception Source;

    private IEnumerator<Exception> outerEnumerator;

    private IEnumerator<Exception> innerEnumerator;

    Exception System.Collections.Generic.IEnumerator<System.Exception>.Current {
      [DebuggerHidden]
      get {
        return currentItem;
      }
    }

    object System.Collections.IEnumerator.Current {
      [DebuggerHidden]
      get {
        return currentItem;
      }
    }

    [DebuggerHidden]
    public ExceptionFlattenIterator(int initialState) {
      state = initialState;
      initialThreadId = Environment.CurrentManagedThreadId;
    }

    private void DisposeOuter() {
      state = -1;
      outerEnumerator?.Dispose();
    }

    private void DisposeInnerEnumerator() {
      state = -3;
      innerEnumerator?.Dispose();
    }

    private void DisposeOuterOnInner() {
      state = -1;
      outerEnumerator?.Dispose();
    }

    [DebuggerHidden]
    void IDisposable.Dispose() {
      int num = state;
      switch (num) {
        case -4:
        case -3:
        case 1:
          try {
            if (num == -4 || num == 1) {
              DisposeInnerEnumerator();
            }
          } finally {
            DisposeOuter();
          }
          break;
        case -5:
        case 2:
          DisposeOuterOnInner();
          break;
      }
      outerEnumerator = null;
      innerEnumerator = null;
      state = -2;
    }

    /// <summary>
    /// An exception while advancing disposes all enumerators and is rethrown.
    /// </summary>
    bool System.Collections.IEnumerator.MoveNext() {
      try {
        switch (state) {
          case 0:
            state = -1;
            // The source must be set; a null source fails the type check and then throws on
            // InnerException.
            if (rootException is AggregateException aggregate) {
              outerEnumerator = aggregate.InnerExceptions.GetEnumerator();
              state = -3;
              return AdvanceAggregate(false);
            }
            if (rootException.InnerException != null) {
              outerEnumerator = GetInnerExceptions(rootException.InnerException).GetEnumerator();
              state = -5;
              return AdvanceFlattened();
            }
            currentItem = rootException;
            state = 3;
            return true;
          case 1:
            state = -4;
            return AdvanceAggregate(true);
          case 2:
            state = -5;
            return AdvanceFlattened();
          case 3:
            state = -1;
            return false;
          default:
            return false;
        }
      } catch {
        ((IDisposable)this).Dispose();
        throw;
      }
    }

    /// <summary>
    /// Example: aggregate of A and B where GetInnerExceptions(A) yields a1, a2 and B yields
    /// nothing; calls return a1, a2, then false, skipping B's empty sequence.
    /// </summary>
    private bool AdvanceAggregate(bool resumeInner) {
      while (true) {
        if (resumeInner) {
          if (innerEnumerator.MoveNext()) {
            currentItem = innerEnumerator.Current;
            state = 1;
            return true;
          }
          DisposeInnerEnumerator();
          innerEnumerator = null;
        }
        // Outer exhaustion ends the sequence with state -1.
        if (!outerEnumerator.MoveNext()) {
          DisposeOuter();
          outerEnumerator = null;
          return false;
        }
        innerEnumerator = GetInnerExceptions(outerEnumerator.Current).GetEnumerator();
        state = -4;
        resumeInner = true;
      }
    }

    private bool AdvanceFlattened() {
      if (outerEnumerator.MoveNext()) {
        currentItem = outerEnumerator.Current;
        state = 2;
        return true;
      }
      DisposeOuterOnInner();
      outerEnumerator = null;
      return false;
    }

    [DebuggerHidden]
    void System.Collections.IEnumerator.Reset() {
      // Reset is not supported; enumerate again through GetEnumerator.
      throw new NotSupportedException();
    }

    [DebuggerHidden]
    IEnumerator<Exception> IEnumerable<Exception>.GetEnumerator() {
      ExceptionFlattenIterator iterator;
      if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId) {
        state = 0;
        iterator = this;
      } else {
        iterator = new ExceptionFlattenIterator(0);
      }
      // The source is copied at GetEnumerator time, so Source must be assigned before enumeration
      // starts.
      iterator.rootException = Source;
      return iterator;
    }

    [DebuggerHidden]
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
      return ((IEnumerable<Exception>)this).GetEnumerator();
    }
  }

  private static class FormFactoryCache {
    public static Action<string> LogWriter;

    public static ActivationHandler HostForm;
  }

  /// <summary>
  /// LayoutKind.Auto lets the runtime reorder these fields; these structs are in-memory
  /// accumulators only.
  /// </summary>
  [StructLayout(LayoutKind.Auto)]
  private struct ToggleState {
    public int toggles;

    public List<string> texts;
  }

  [StructLayout(LayoutKind.Auto)]
  private struct PaintAudit {
    public int seen;

    public int dSolidPrimary;

    public int dFaintOther;

    public List<string> BadItems;

    public int painted;
  }

  [StructLayout(LayoutKind.Auto)]
  private struct FlowLabelAudit {
    public int rows;

    public List<string> offenders;
  }

  [StructLayout(LayoutKind.Auto)]
  private struct BadReport {
    public int Count;

    public List<string> BadItems;
  }

  [StructLayout(LayoutKind.Auto)]
  private struct LabelLengthAudit {
    public int total;

    public int longest;

    public string longestText;

    public List<string> longOnes;
  }

  [StructLayout(LayoutKind.Auto)]
  private struct BundleState {
    public string bundleKind;

    public Button bundleBtn;

    public int light;

    public int tabs;

    public List<Button> tabBtns;
  }

  [StructLayout(LayoutKind.Auto)]
  private struct FactReport {
    public int rows;

    public List<string> offenders;

    public List<string> facts;
  }

  [StructLayout(LayoutKind.Auto)]
  private struct HeavyButtonState {
    public int heavy;

    public List<string> heavyTexts;
  }

  [StructLayout(LayoutKind.Auto)]
  private struct NumberedLabelAudit {
    public int total;

    public int numbered;

    public List<string> offenders;
  }

  /// <summary>
  /// worstDelta and worst hold a single largest value and its label, kept alongside the counters.
  /// </summary>
  [StructLayout(LayoutKind.Auto)]
  private struct AlignmentReport {
    public int expectedCards;

    public int cards;

    public int aligned;

    public int contentOk;

    public int worstDelta;

    public string worst;
  }

  [StructLayout(LayoutKind.Auto)]
  private struct FormScan {
    public MainForm form;

    public List<string> BadItems;

    public int scanned;

    public List<string> OtherBad;

    public int obScanned;
  }
}
