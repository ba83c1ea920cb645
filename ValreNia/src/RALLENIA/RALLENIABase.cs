/*
 * Defines the common contract for RALLENIA device drivers and runs a background poll that watches
 * a driver's connection and channel values. The protected Initialize() starts a BackgroundWorker
 * running PollThread_DoWork. Each cycle of that worker calls CheckErrorOnConnection and then
 * CheckChannelValuesChanged for every channel, turning the results into ErrorHandler and
 * ValuesUpdatedHandler events. The poll and Dispose(bool) share an AutoResetEvent: the poll
 * signals it when it stops, and Dispose waits on it after requesting cancellation, then disposes
 * the worker. Most virtual members return fixed defaults such as false or -1 unless a driver
 * overrides them.
 */
using System;
using System.ComponentModel;
using System.Threading;

namespace RALLENIA
{
  public abstract class RALLENIABase : IDisposable
  {
    /// <summary>
    /// Error code that derived drivers can pass to ErrorHandler for a broken connection. The poll
    /// itself passes on whatever nonzero code CheckErrorOnConnection returns, and this one when a
    /// check throws.
    /// </summary>
    public const int ErrorConnectionBroken = 1001;
    /// <summary>
    /// Signalled by the poll each time it stops, whether by cancellation, a nonzero connection
    /// error or an exception. Being auto-reset, it stays signalled until Dispose's WaitOne consumes
    /// it, so Dispose does not block when the poll has already ended on its own.
    /// </summary>
    private readonly AutoResetEvent resetEvent = new AutoResetEvent(false);
    /// <summary>
    /// Null until Initialize() runs and again after Dispose(true); Dispose uses the null to decide
    /// whether there is a poll to stop.
    /// </summary>
    private BackgroundWorker pollThread;

    /// <summary>
    /// Time in Ms to pool internal registers
    /// </summary>
    public int PollingTimeMilliseconds { get; set; } = 2000;

    /// <summary>
    /// The operation mode of a RALLENIA channel
    /// </summary>
    public enum RALLENIA_OperationMode
    {
      Off = 0,
      SteadyOn = 1,
      FlashMode = 2,
      AutoMode = 3,
      Discharge = 4,
      Unknown = 5
    }

    /// <summary>
    /// Delegate to transport an error detected by the RALLENIA libraries
    /// </summary>
    /// <param name="ralleniaBase">RALLENIABase object reference</param>
    /// <param name="errorCode">Unique error number</param>
    /// <param name="errorText">Description of the error</param>
    public delegate void ErrorDelegate(RALLENIABase ralleniaBase, int errorCode, string errorText);

    /// <summary>
    /// Raised with no arguments, so handlers must query the driver for what changed. The poll can
    /// raise it several times per cycle, once for each channel whose values changed.
    /// </summary>
    public delegate void ValuesUpdatedDelegate();

    /// <summary>
    /// Enviroment States for tuning
    /// </summary>
    public enum TuningStates
    {
      NeverStarted,
      InProgress,
      Successful,
      Failed
    }

    public abstract bool HasSerialInterface { get; }
    public virtual bool IsTunable { get; }

    public abstract bool IsCurrentSettable { get; }
    public abstract bool IsFlashLengthSettable { get; }
    public abstract bool IsFlashDelaySettable { get; }
    public virtual bool HasSoftwareTrigger { get; }
    public virtual bool HasMultipleTriggers { get; }
    public abstract bool IsConnected { get; }

    public abstract bool Reconnect();

    public virtual bool RestoreDefaults()
    {
      return false;
    }


    public event ErrorDelegate ErrorHandler;
    public event ValuesUpdatedDelegate ValuesUpdatedHandler;


    public virtual bool SetSoftwareTrigger(bool value, int triggerLine = 0)
    {
      return false;
    }

    public virtual bool GetChannelTrigger(int triggerLine = 0)
    {
      return false;
    }


    public abstract int GetHardwareTriggerStatus();
    public abstract int GetTimeGapToNextTrigger_us();

    public abstract bool SetTimeGapToNextTrigger_us(int time_us);
    public abstract int GetChannelTriggerInputLines_OR(int channel = 0);
    public abstract bool SetChannelTriggerInputLines_OR(int bitMask, int channel = 0);
    public abstract int GetChannelTriggerInputLines_AND(int channel = 0);
    public abstract bool SetChannelTriggerInputLines_AND(int bitMask, int channel = 0);
    public virtual bool SetChannelTriggerInverted(bool inverted, int channel = 0)
    {
      return false;
    }

    public virtual bool GetChannelTriggerInverted(int channel = 0)
    {
      return false;
    }

    public virtual bool ChannelTuneVoltage(int channel = 0)
    {
      return false;
    }


    public abstract int GetChannelTargetCurrent_mA(int channel = 0);
    public abstract bool SetChannelTargetCurrent_mA(int current, int channel = 0);

    public abstract bool SetChannelTargetFlashLength_us(int time_us, int channel = 0);
    public abstract int GetChannelTargetFlashLength_us(int channel = 0);

    public virtual bool GetAliveBit()
    {
      return false;
    }

    public virtual bool ChannelLightSourceDetected(int channel = 0)
    {
      return false;
    }

    public abstract bool SetFlashDelay_us(int time_us, int channel = 0);

    public abstract bool SetDataString(string data, int channel = 0);
    public abstract string GetDataString(int channel = 0);

    public abstract bool Initialize(string address, bool highSpeed = false);

    /// <summary>
    /// The poll's channel loop calls this on every iteration, so a driver with more channels must
    /// override it or only channel 0 is checked.
    /// </summary>
    public virtual int GetNumberOfChannels()
    {
      return 1;
    }

    public virtual int GetNumberOfTriggerChannels()
    {
      return 1;
    }

    /// <summary>
    /// Returns -1 unless overridden, like the getters down to GetChannelLastVoltage_mV;
    /// GetChannelErrorCode instead defaults to 0.
    /// </summary>
    public virtual int GetErrorCode()
    {
      return -1;
    }

    public virtual bool ResetErrorCode()
    {
      return false;
    }

    public virtual int GetDebugOutputRegister()
    {
      return -1;
    }

    public virtual int GetNumberOfBootSequences()
    {
      return -1;
    }

    public virtual int GetChannelLastCurrent_mA(int channel = 0)
    {
      return -1;
    }

    public virtual int GetChannelLastFlashLength_us(int channel = 0)
    {
      return -1;
    }

    public virtual int GetChannelLastVoltage_mV(int channel = 0)
    {
      return -1;
    }

    public virtual TuningStates GetChannelTuningStatus(int channel = 0)
    {
      return TuningStates.NeverStarted;
    }

    public virtual int GetChannelErrorCode(int channel = 0)
    {
      return 0;
    }

    public abstract string GetHardwareVersion();
    public abstract string GetFirmwareVersion();
    public abstract string GetIORevision();
    public abstract int GetProductionWeek();

    public abstract int GetMinCurrent_mA();
    public abstract int GetMaxContinousCurrent_mA();
    public abstract int GetMaxFlashCurrent_mA();
    public abstract int GetMinFlashTime_us();
    public abstract int GetMaxFlashTime_us();
    public abstract int GetMaxCapacity_mAs();

    public virtual string GetDeviceIpAdress()
    {
      return string.Empty;
    }

    public virtual bool SetDeviceIpAdress(string ipAdress)
    {
      return false;
    }

    public virtual string GetSubnetMask()
    {
      return string.Empty;
    }

    public virtual bool SetSubnetMask(string mask)
    {
      return false;
    }

    public abstract bool SetChannelOperationMode(RALLENIA_OperationMode mode, int channel = 0);
    public abstract RALLENIA_OperationMode GetChannelOperationMode(int channel = 0);

    public abstract bool GetModeVoltageRegulation(RALLENIA_OperationMode mode);
    public abstract bool SetModeVoltageRegulation(RALLENIA_OperationMode mode, bool on);
    /// <summary>
    /// Unlike the other base getters this defaults to true, while the setter is left abstract.
    /// </summary>
    public virtual bool GetChannelVoltageRegulation(int channel)
    {
      return true;
    }

    public abstract bool SetChannelVoltageRegulation(int channel, bool on);

    /// <summary>
    /// WorkerSupportsCancellation must stay true because Dispose stops the poll through
    /// CancelAsync. DoWork runs on a thread-pool thread, so events raised by the poll reach
    /// handlers on that thread.
    /// </summary>
    protected void Initialize()
    {
      pollThread = new BackgroundWorker {WorkerReportsProgress = false, WorkerSupportsCancellation = true};
      pollThread.DoWork += PollThread_DoWork;

      if (!pollThread.IsBusy)
      {
        pollThread.RunWorkerAsync();
      }
    }

    protected void PollThread_DoWork(object sender, DoWorkEventArgs e)
    {
      var worker = sender as BackgroundWorker;

      // Gives the driver half a second before the first wait and checks.
      Thread.Sleep(500);
      try
      {
        do
        {
          int timeout;
          // Waits in 100 ms steps so that a cancel request is noticed within about 100 ms rather
          // than after a whole period. Integer division truncates: 2000 ms gives 20 steps, 250 ms
          // gives 2 steps (200 ms), and anything below 100 gives no wait at all.
          for (timeout = PollingTimeMilliseconds/100;
            !worker.CancellationPending && timeout > 0;
            timeout--)
          {
            Thread.Sleep(100);
          }

          // Checks
          {
            // Runs even after a cancel has cut the wait short, since cancellation is only checked
            // again at the end of the cycle.
            var error = CheckErrorOnConnection();
            if (error != 0)
            {
              OnConnectionError(error, "Connection lost.");
              // Signals here because the return skips the Set at the end of the method; without
              // this, Dispose would wait forever.
              resetEvent.Set();
              return;
            }
          }

          // Raises ValuesUpdatedHandler once per changed channel, so two changed channels in one
          // cycle mean two events.
          for (var i = 0; i < GetNumberOfChannels(); i++)
          {
            if (CheckChannelValuesChanged(i))
            {
              OnDeviceValuesChanged();
            }
          }
        } while (!worker.CancellationPending);
      }
      catch (Exception ex)
      {
        // A check that throws ends polling like a lost connection, and is reported as one.
        OnConnectionError(ErrorConnectionBroken, ex.Message);
      }

      // Reached after cancellation or after an exception from a check, reported above.
      resetEvent.Set();
    }

    public abstract int CheckErrorOnConnection();

    public abstract bool CheckChannelValuesChanged(int channel);

    /// <summary>
    /// Handlers run on the caller's thread, which for the poll is the worker thread.
    /// </summary>
    protected void OnConnectionError(int errorCode, string errorText)
    {
      ErrorHandler?.Invoke(this, errorCode, errorText);
    }

    protected void OnDeviceValuesChanged()
    {
      ValuesUpdatedHandler?.Invoke();
    }

    protected virtual void Dispose(bool disposing)
    {
      if (disposing && pollThread != null)
      {
        // Only requests cancellation. WaitOne then blocks until the poll signals resetEvent, which
        // happens once the current 100 ms step and one more round of checks have finished.
        pollThread.CancelAsync();
        resetEvent.WaitOne();
        pollThread.Dispose();
        // A second call finds no poll to wait for.
        pollThread = null;
      }
    }

    /// <summary>
    /// Abstract, so each driver supplies the public Dispose; the poll only stops if that
    /// implementation reaches Dispose(true).
    /// </summary>
    public abstract void Dispose();

    public abstract bool SaveSettings();
  }
}
