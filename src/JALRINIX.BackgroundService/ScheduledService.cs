/*
 * Runs a derived class's InvokeAsync in a loop on a background task, paced by NextProcessing, the
 * schedule's interval and its day rule, and polled every 200 milliseconds. Two token sources work
 * together. StopAsync cancels _shutdown, which ends the loop. _requested is linked to it and is
 * cancelled by RequestStop or RequestRestart; derived code sees it through StopRequestedToken. The
 * loop checks State at the top of each pass, so a requested stop or restart takes effect only
 * after the current invocation returns. Every State change raises OnChanged, which the manager
 * uses for logging, reports and its own state.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JALRINIX.Station.Jobs.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// A background service that runs <see cref="InvokeAsync"/> on its schedule (<see cref="ScheduleOptions"/>):
    /// again at once when <see cref="RequestProcessingSoon"/> is set, until it is stopped. A requested stop or
    /// restart waits for the running invocation to end.
    /// </summary>
    public abstract class ScheduledService : IBackgroundService
    {
        protected readonly BackgroundServiceManager _serviceManager;
        protected readonly ILogger _logger;
        protected readonly ILogManager _logManager;
        protected readonly IServiceScopeFactory _serviceScopeFactory;
        /// <summary>
        /// Replaced on every StartAsync; StopAsync cancels the current one, which the running loop
        /// watches.
        /// </summary>
        protected CancellationTokenSource _shutdown = new CancellationTokenSource();
        /// <summary>
        /// Linked to _shutdown at start, and replaced on a restart so that the restarted loop hands
        /// derived code an uncancelled token.
        /// </summary>
        private CancellationTokenSource _requested = new CancellationTokenSource();
        /// <summary>
        /// The RunAsync task of the latest start; StartAsync and StopAsync check it to tell whether
        /// a loop is still running.
        /// </summary>
        private Task _executing;
        private ServiceState _state;

        protected ScheduledService(BackgroundServiceManager serviceManager, ILogger logger, ILogManager logManager, IServiceScopeFactory scopeFactory)
        {
            _serviceManager = serviceManager;
            _logger = logger;
            _logManager = logManager;
            _serviceScopeFactory = scopeFactory;
        }

        public Guid Id { get; set; } = Guid.NewGuid();
        public string Description { get; set; }
        public Guid TemplateId { get; set; }
        public Dictionary<string, object> Options { get; set; } = new Dictionary<string, object>();
        public ServiceStatus Status { get; set; }
        public string Message { get; set; }
        public string Data { get; set; }
        public string LastFailureMessage { get; protected set; }
        public DateTimeOffset? NextProcessing { get; protected set; }

        /// <summary>Run again at once, not after the interval.</summary>
        public bool RequestProcessingSoon { get; set; }

        /// <summary>
        /// Builds a new object on each read; StartAsync reads it once per start and the loop keeps
        /// that value, so a changed override applies only from the next start.
        /// </summary>
        public virtual ScheduledServiceOptions ScheduleOptions => new ScheduledServiceOptions();

        /// <summary>Cancelled when a stop or restart is requested, or the service stops.</summary>
        protected CancellationToken StopRequestedToken => _requested.Token;

        public event EventHandler<ServiceEventArgs> OnChanged;

        public ServiceState State
        {
            get => _state;
            protected set
            {
                if (_state != value)
                {
                    _state = value;
                    OnChanged?.Invoke(this, new ServiceEventArgs { ServiceId = Id, ServiceName = Description, EventName = value.ToString(), State = value, Status = Status, Message = Message });
                }
            }
        }

        public abstract Task<OperationResult> InvokeAsync();

        public virtual void OnConfigured()
        {
        }

        public void Configure(ServiceModel model)
        {
            // An empty model id keeps the generated id, and a null name keeps the current
            // Description.
            Id = model.Id != Guid.Empty ? model.Id : Id;
            Description = model.Name ?? Description;
            TemplateId = model.TemplateId;
            // Null options become an empty dictionary, so subclasses can read Options without a
            // null check.
            Options = model.Options ?? new Dictionary<string, object>();
            // Called after the fields are set, so overrides see the model's values.
            OnConfigured();
        }

        public virtual void Logging(string message, LogLevel level = LogLevel.Information, LogContextual contextual = LogContextual.Default, string channel = null)
        {
            _logManager.Logging(this, message, level, contextual, channel);
        }

        public virtual async Task StartAsync(CancellationToken cancellationToken)
        {
            // A loop that is still running blocks a new start, unless the service is Stopping;
            // then the start waits for that loop to end.
            if (_executing != null && !_executing.IsCompleted)
            {
                if (State != ServiceState.Stopping)
                {
                    return;
                }
                await _executing;
            }
            // New sources are needed because the previous ones may already be cancelled.
            _shutdown = new CancellationTokenSource();
            _requested = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
            State = ServiceState.Starting;
            var schedule = ScheduleOptions ?? new ScheduledServiceOptions();
            // For example, Delayed with a 30-second StartupDelay makes the first run 30 seconds
            // after the start; any other startup type runs at once.
            NextProcessing = DateTimeOffset.Now + (schedule.StartupType == StartupType.Delayed ? schedule.StartupDelay : TimeSpan.Zero);
            Status = ServiceStatus.Waiting;
            State = ServiceState.Running;
            // The token is captured now, so a later start that replaces _shutdown does not affect
            // a loop already given the old token.
            _executing = Task.Run(() => RunAsync(schedule, _shutdown.Token));
        }

        public virtual async Task StopAsync(CancellationToken cancellationToken)
        {
            // With no loop running, the service is simply marked Stopped.
            if (_executing == null || _executing.IsCompleted)
            {
                State = ServiceState.Stopped;
                return;
            }
            State = ServiceState.Stopping;
            _shutdown.Cancel();
            // Waits at most 20 seconds, or until the caller cancels; State stays Stopping until
            // the loop itself ends and sets Stopped.
            await Task.WhenAny(_executing, Task.Delay(TimeSpan.FromSeconds(20), cancellationToken));
        }

        public void RequestStop()
        {
            // Only a Running or Starting service takes the request; any other state is left as it
            // is.
            if (State == ServiceState.Running || State == ServiceState.Starting)
            {
                State = ServiceState.Stopping;
                // Cancels the token that derived code watches, not the loop's token, so the loop
                // ends at its next check of State.
                _requested.Cancel();
            }
        }

        public void RequestRestart()
        {
            if (State == ServiceState.Running || State == ServiceState.Starting)
            {
                // RestartPending makes the loop reset at the top of its next pass instead of
                // ending.
                State = ServiceState.RestartPending;
                _requested.Cancel();
            }
        }

        private async Task RunAsync(ScheduledServiceOptions schedule, CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Stopping comes from RequestStop or StopAsync; a Disabled schedule ends the
                    // loop before any invocation.
                    if (State == ServiceState.Stopping || schedule.Occurs == OccursType.Disabled)
                    {
                        break;
                    }
                    if (State == ServiceState.RestartPending)
                    {
                        // Raises Restarting and then Running; the new _requested is linked to this
                        // loop's token, and NextProcessing is set to now so the restarted service
                        // runs at once.
                        State = ServiceState.Restarting;
                        _requested.Dispose();
                        _requested = CancellationTokenSource.CreateLinkedTokenSource(token);
                        Status = ServiceStatus.Waiting;
                        NextProcessing = DateTimeOffset.Now;
                        State = ServiceState.Running;
                    }
                    // RequestProcessingSoon skips the wait; for example, if it is set during an
                    // invocation, the next run follows right after.
                    if (DateTimeOffset.Now < NextProcessing && !RequestProcessingSoon)
                    {
                        // Polling every 200 ms lets state changes and RequestProcessingSoon be
                        // noticed; cancellation makes the delay throw, which ends the loop through
                        // the outer catch.
                        await Task.Delay(TimeSpan.FromMilliseconds(200), token);
                        continue;
                    }
                    if (!IsRunDay(schedule.Days, DateTimeOffset.Now))
                    {
                        // On a day that does not match, the run is skipped and moved on by one
                        // interval.
                        NextProcessing = DateTimeOffset.Now + schedule.Interval;
                        continue;
                    }

                    // Cleared before the invocation, so a request made during it is kept for the
                    // next pass.
                    RequestProcessingSoon = false;
                    Status = ServiceStatus.Processing;
                    OperationResult result;
                    try
                    {
                        result = await InvokeAsync();
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested || _requested.IsCancellationRequested)
                    {
                        result = OperationResult.Success;
                    }
                    catch (Exception ex)
                    {
                        result = OperationResult.Failed(ex);
                    }
                    if (!result.Succeeded)
                    {
                        Status = ServiceStatus.Failed;
                        LastFailureMessage = result.ToString();
                        Logging(LastFailureMessage, LogLevel.Error, LogContextual.Danger);
                    }
                    else if (Status == ServiceStatus.Processing)
                    {
                        Status = ServiceStatus.Waiting;
                    }
                    // Once runs a single time, after which the loop ends and the service becomes
                    // Stopped.
                    if (schedule.Occurs == OccursType.Once)
                    {
                        break;
                    }
                    // For example, with a 5-minute interval the next run is 5 minutes after this
                    // one finished, not after it started.
                    NextProcessing = DateTimeOffset.Now + (RequestProcessingSoon ? TimeSpan.Zero : schedule.Interval);
                }
                // Reached on a normal exit: stop, a Disabled schedule or a single run under Once.
                State = ServiceState.Stopped;
            }
            catch (OperationCanceledException)
            {
                // A cancelled delay or invocation after StopAsync ends the loop as a normal stop.
                State = ServiceState.Stopped;
            }
            catch (Exception ex)
            {
                LastFailureMessage = ex.Message;
                _logger.LogError(ex, "{Service} stopped unexpectedly", Description);
                // Any other exception ends the loop for good; the service stays
                // StoppedUnexpectedly until it is started again.
                State = ServiceState.StoppedUnexpectedly;
            }
            finally
            {
                // Cleared whatever the cause, so an ended loop shows no next run.
                NextProcessing = null;
            }
        }

        private static bool IsRunDay(SpecialDay days, DateTimeOffset time)
        {
            var weekend = time.DayOfWeek == DayOfWeek.Saturday || time.DayOfWeek == DayOfWeek.Sunday;
            // The value day matches every date; otherwise the date must fall on a weekend exactly
            // when weekendDay is chosen. For example, weekendDay on a Saturday gives true == true,
            // and any other SpecialDay value means Monday to Friday only.
            return days == SpecialDay.day || (days == SpecialDay.weekendDay) == weekend;
        }
    }
}
