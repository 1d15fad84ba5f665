/*
 * Connects one radar's metadata reader to the group's event queue. Metadata events are queued with
 * the current priority, and device and property state changes are raised again to subscribers,
 * with the reader as sender. Start subscribes and then runs the reader on the thread pool. Stop
 * stops the reader, waits for that task, unsubscribes and disposes the reader, so the reader is
 * unusable after Stop.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.LoggerRegistryConfig;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.Service;
using Telvonex.RadarTracker.Tracking;
using Telvonex.RadarService.Communication;
using Telvonex.RadarService.ControlGroup.Processing;

namespace Telvonex.RadarService.Radar
{
  internal sealed class RadarService : IRadarService
  {
    private readonly IRadarMetadata radarMetadataReader;
    private readonly IProcessEventsService<MetadataEventArgs> processEventsService;
    /// <summary>
    /// Tasks started by Start; Stop waits on all of them.
    /// </summary>
    private readonly List<Task> runTasks;
    private int priority;
    private bool disposedValue;

    public RadarService(TrackerUnit radar, Guid groupId, int priority,
      IProcessEventsService<MetadataEventArgs> processEventsService)
    {
      this.processEventsService = processEventsService;
      this.priority = priority;
      radarMetadataReader = new RadarMetadataReader(radar, groupId);
      runTasks = new List<Task>();
    }

    public event EventHandler<DeviceStateGroupEventArgs> OnRadarDeviceStateChanged;

    public event EventHandler<PropertyStateEventArgs> OnRadarPropertyStateChanged;

    /// <inheritdoc />
    public void Start(CancellationToken ct)
    {
      Log.Info("Starting radar reader: " + radarMetadataReader.DeviceState.Status);
      radarMetadataReader.OnRadarMetadata += OnRadarMetadata;
      radarMetadataReader.OnDeviceStateChanged += OnDeviceStateChanged;
      radarMetadataReader.OnPropertyStateChanged += OnPropertyStateChanged;
      // Handlers are attached before the reader starts so its first events are received. If ct is
      // already canceled, the task never runs and ends canceled.
      runTasks.Add(Task.Run(() =>
      {
        radarMetadataReader.Start(ct);
        Log.Info("Started radar reader: " + radarMetadataReader.DeviceState.Status);
      }, ct));
    }

    /// <inheritdoc />
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "VSTHRD002:Avoid problematic synchronous waits", Justification = "Legacy code")]
    public void Stop()
    {
      Log.Info("Stopping radar reader: " + radarMetadataReader.DeviceState.Status);
      radarMetadataReader.Stop();
      try
      {
        // Blocks until the reader task finishes; a canceled or faulted task makes WaitAll throw,
        // and the finally block still unsubscribes and disposes.
        Task.WaitAll(runTasks.ToArray());
      }
      finally
      {
        radarMetadataReader.OnRadarMetadata -= OnRadarMetadata;
        radarMetadataReader.OnDeviceStateChanged -= OnDeviceStateChanged;
        radarMetadataReader.OnPropertyStateChanged -= OnPropertyStateChanged;
        Dispose();
      }

      Log.Info("Stopped radar reader: " + radarMetadataReader.DeviceState.Status);
    }

    /// <inheritdoc />
    public void Reload(TrackerUnit updatedTrackerUnit, int newPriority)
    {
      radarMetadataReader?.Reload(updatedTrackerUnit);
      // The new priority applies to metadata events that arrive after this call.
      priority = newPriority;
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
      // Repeat calls do nothing.
      if (disposedValue)
      {
        return;
      }

      if (disposing)
      {
        radarMetadataReader?.Dispose();
      }

      disposedValue = true;
    }

    private void OnRadarMetadata(object sender, MetadataEventArgs e)
    {
      processEventsService.AddEventWithPriority(priority, e);
    }

    private void OnPropertyStateChanged(object sender, PropertyStateEventArgs e)
    {
      OnRadarPropertyStateChanged?.Invoke(sender, e);
    }

    private void OnDeviceStateChanged(object sender, DeviceStateGroupEventArgs e)
    {
      OnRadarDeviceStateChanged?.Invoke(sender, e);
    }
  }
}
