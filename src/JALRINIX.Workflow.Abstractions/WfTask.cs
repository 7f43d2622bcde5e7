/*
 * Base class for workflow steps. It holds options, results, state and logs, and StartAsync drives
 * each run. StartAsync gives the run fresh results and a linked cancellation source and counts the
 * run. It then either calls the subclass's ExecuteAsync or, when the task already holds a finished
 * or requested state, only reports. The tasks shown set State and then call OutputMapping and
 * StateChangedAsync in a finally block. OutputMapping copies results into the invoker context's
 * options through bracketed mapping keys. StateChangedAsync hands the task to the invoker either
 * to report it or to continue. The task keeps its own logs plus a list per child, and GetRunLog
 * exposes both.
 */
using JALRINIX.Station.ComponentModel;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace JALRINIX.Workflow
{
    public abstract class WfTask : ITask, IDisposable
    {
        /// <summary>
        /// 任務執行者
        /// </summary>
        public IInvoker Invoker
        {
            get; set;
        }

        /// <summary>
        /// 任务選項
        /// </summary>
        public IDictionary<string, object> Options
        {
            // Starts as an empty dictionary. GetOption returns its default value if the property
            // is set to null.
            get; set;
        } = new Dictionary<string, object>();

        /// <summary>
        /// 任務結果
        /// </summary>
        public IDictionary<string, object> Results
        {
            // Null until StartAsync or the first Result call. StartAsync replaces it with a new
            // dictionary on every run, so results never carry over between runs.
            get; set;
        }

        /// <summary>
        /// Task ID
        /// </summary>
        public Guid Id
        {
            get; set;
        } = Guid.NewGuid();

        /// <summary>
        /// 描述
        /// </summary>
        public string Description
        {
            get; set;
        }

        /// <summary>
        /// _originState holds the first value ever assigned to State, or Empty recorded by
        /// ResetState. StateChanged compares against it. _stateWasReset is set once and never
        /// cleared.
        /// </summary>
        private TaskState _state;

        private Nullable<TaskState> _originState;
        private bool _stateWasReset;

        /// <summary>
        /// 狀態
        /// </summary>
        public TaskState State
        {
            get
            {
                return _state;
            }
            set
            {
                _state = value;
                // Only the first assignment is recorded. Setting Pending and then Succeeded leaves
                // the origin at Pending, so StateChanged reports true.
                if (!_originState.HasValue)
                {
                    _originState = value;
                }
            }
        }

        /// <summary>
        /// 狀態已變更
        /// </summary>
        public bool StateChanged
        {
            get {
                // Once ResetState has moved the task to Empty, the state counts as changed for the
                // rest of the object's life. Before any assignment it counts as unchanged.
                if (!_stateWasReset)
                {
                    if (_originState.HasValue)
                    {
                        return _originState != State;
                    }
                    return false;
                }
                return true;
                
            }
        }

        /// <summary>
        /// 是否在失敗/遇到錯誤時回報
        /// </summary>
        public bool ReportIfError
        {
            // Together with ReportIfSuccess, this decides in StateChangedAsync whether the
            // invoker's ReportAsync or ContinueAsync is called.
            get; set;
        } = true;
        /// <summary>
        /// 是否在成功時回報
        /// </summary>
        public bool ReportIfSuccess
        {
            get; set;
        }

        /// <summary>
        /// 啟動時的狀態
        /// </summary>
        public virtual TaskState StartupState => TaskState.Pending;
        /// <summary>
        /// 訊息
        /// </summary>
        public string Message
        {
            get; set;
        }
        /// <summary>
        /// 錯誤
        /// </summary>
        public Exception Exception
        {
            get; set;
        }

        /// <summary>
        /// Recreated on every StartAsync call, and the previous source is disposed first.
        /// </summary>
        protected CancellationTokenSource _cts
        {
            get; set;
        }
        /// <summary>
        /// Returns the default token when no source exists yet, for example before the first run.
        /// </summary>
        public CancellationToken _ct { get => _cts?.Token ?? default; }

        /// <summary>
        /// 重複執行次數
        /// </summary>
        public int RunCount => _runCount;

        /// <summary>
        /// 執行任務內容
        /// </summary>
        protected abstract Task ExecuteAsync();

        /// <summary>
        /// 如果virtual 記得要實作
        /// </summary>
        public virtual IEnumerable<Param> GetParameterDefinition()
        {

            // The two reporting flags come first, followed by the parameters a subclass declares.
            return new List<Param>() {
              new Param() { Name="ReportIfError", DefaultValue=true, ValueType=typeof(System.Boolean), InputType= FormInputType.Checkbox},
              new Param() { Name="ReportIfSuccess", DefaultValue=false, ValueType=typeof(System.Boolean), InputType= FormInputType.Checkbox}
            }.Concat(GetParameterDefinitionInternal());
        }
        /// <summary>
        /// Subclasses declare their parameters here. Names in brackets are also result mappings,
        /// with DefaultValue as the target context key (see OutputMapping).
        /// </summary>
        protected virtual IEnumerable<Param> GetParameterDefinitionInternal()
        {
            return new List<Param>();
        }
        public virtual async Task StartAsync(IInvoker invoker, CancellationToken cancellationToken = default)
        {
            Invoker = invoker;

            // Results are cleared per run, so a skipped run also starts with an empty dictionary.
            Results = new Dictionary<string, object>();
            _cts?.Dispose();
            // Linked to the caller's token, so cancelling the caller also cancels this source.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _runCount++;
            // Nothing in this class resets _runCount. The fourth and every later start fails with
            // "Loop detected" and always reports, because ReportIfError is forced to true.
            if (_runCount > 3)
            {
                State = TaskState.Failed;
                Message = "Loop detected in " + Description;
                ReportIfError = true;
                await StateChangedAsync();
                return;
            }
            // StartOfRun forces ExecuteAsync whatever the current state.
            var inStartOfRun = this.GetOption<System.Boolean>("StartOfRun", false);

            var state = this.GetOption<TaskState>("state", StartupState);
            // Execution is skipped when the task is already Succeeded and the requested state is
            // not Failed, or when the current state equals the requested one. Example: a task that
            // succeeded earlier and has no "state" option requests Pending, so it only reports
            // again. With "state" set to Failed it executes again.
            if (!inStartOfRun && ((State == TaskState.Succeeded && state != TaskState.Failed) || state == State))
            {
                await StateChangedAsync();
            }
            else
            {
                await ExecuteAsync();
            }

        }

        /// <summary>
        /// 取得下一個任務實例
        /// </summary>
        public virtual async Task<List<ITask>> GetNextTasksAsync()
        {
            // A task without an invoker has no successors.
            return Invoker != null ? await Invoker.InvokeContext.GetNextTasksAsync(this) : new List<ITask>();
        }
        /// <summary>
        /// 任务完成时运行
        /// 如果希望状态变化可以觉察需要这样做
        /// 否则可以直接调继续
        /// </summary>
        public virtual async Task StateChangedAsync()
        {
            // Failed logs at Error level, Succeeded at Information, and every other state at
            // Debug.
            Logging($"Task {State} " + (Message ?? ""), State == TaskState.Failed ? LogLevel.Error: State == TaskState.Succeeded ? LogLevel.Information : LogLevel.Debug, State, true);
            if (Invoker != null)
            {
                // Without an invoker only the log entry is written. Any state other than a
                // reported Failed or Succeeded goes to ContinueAsync.
                if ((State == TaskState.Failed && ReportIfError) || (State == TaskState.Succeeded && ReportIfSuccess))
                {
                    Logging($"Reporting '{State}' state", LogLevel.Debug, State, true);
                    await Invoker.ReportAsync(this);
                }
                else {                    
                    await Invoker.ContinueAsync(this);
                }
            }
        }

        /// <summary>
        /// Log任務過程輸出
        /// </summary>
        public virtual void Logging(string message, LogLevel level = LogLevel.Information, TaskState state = TaskState.Empty, bool self = true)
        {
            // ChildLogging passes false so that forwarded child lines reach the invoker without
            // also being stored in this task's own _logs.
            if (self)
            {
                _logs.Add(new LogItem()
                {
                    Level = level,
                    Message = message,
                    State = state
                });
            }
            
            if (Invoker != null)
            {
                // Lines are prefixed with the description, or with the type name when no
                // description is set.
                var msg = $"[{(Description ?? this.GetType().Name)}] {message}";
                Invoker.TaskLogging(msg, level, state);
            }

        }

        public virtual void ChildLogging(string child, string message, LogLevel level = LogLevel.Information, TaskState state = TaskState.Empty)
        {
            // Child names are matched without regard to case, so each name keeps one LogData
            // entry.
            var childLog = _childsLog.FirstOrDefault(l => String.Compare(l.TaskName, child, StringComparison.OrdinalIgnoreCase) == 0);
            if (childLog == null)
            {
                _childsLog.Add(new LogData()
                {
                    TaskName = child,
                    Logs = new List<LogItem>() { new LogItem() { Level = level, LogTime = DateTimeOffset.Now, Message = message, State = state } },
                    TaskState = state
                });
            }
            else {
                childLog.Logs.Add(new LogItem()
                {
                    Level = level,
                    LogTime = DateTimeOffset.Now,
                    Message = message,
                    State = state
                });
                // An Empty state does not overwrite the child's last known state.
                childLog.TaskState = state != TaskState.Empty ? state : childLog.TaskState;
            }
            

            Logging("[" + child + "] " + message, level, state, false);
        }


        /// <summary>
        /// 輸出 LogData 包含 Logs &amp; Childs
        /// </summary>
        public virtual LogData GetRunLog()
        {
            // Logs and Childs point at the task's own lists, so entries logged later also appear
            // in an already returned LogData.
            return new LogData()
            {
                TaskId = Id,
                TaskName = (Description ?? this.GetType().Name),
                TaskState = State,
                Logs = _logs,
                Childs = _childsLog
            };
        }

        /// <summary>
        /// 取得選項，針對型別轉換提供進一步的功能, 可以自動解析 $ 開頭的任務提供 value或 ToString()
        /// </summary>
        public T GetOption<T>(string option, T defaultValue = default)
        {
            if (Options == null)
            {
                return defaultValue;
            }
            var result = Options.GetOption<T>(option, null, Invoker?.InvokeContext?.Options);
            // Separates a stored default value from a missing option. With T = bool and a stored
            // false, result equals default(T) but the object lookup is non-null, so false is
            // returned. When the option is absent, defaultValue is returned.
            return result != null && (!result.Equals(default(T)) || Options.GetOption<object>(option, null, Invoker?.InvokeContext?.Options) != null) ? result : defaultValue;
            
        }
        /// <summary>
        /// 取得必要選項
        /// </summary>
        public T GetMandatoryOption<T>(string option, T example = default)
        {
            // Throws KeyNotFoundException "[Missing] name" whenever the lookup is not a T, which
            // includes null.
            return Options.GetOption<T>(option, null, Invoker?.InvokeContext?.Options) is T result ? result : throw new KeyNotFoundException($"[Missing] {option}");
        }

        /// <summary>
        /// 取得選項根據正則表達示
        /// </summary>
        public List<KeyValuePair<string, object>> GetOptions(string pattern, bool findContextOptions = true)
        {
            // The pattern is applied with Regex.Match, so it matches anywhere in the key unless it
            // is anchored. When findContextOptions is true, values starting with "$" are replaced
            // by the option they name, and that replacement can be null.
            return Options.Where(o => Regex.Match(o.Key, pattern).Success).Select(o => {
                return new KeyValuePair<string, object>(o.Key, findContextOptions && o.Value != null && o.Value.ToString().StartsWith("$") ? GetOption<object>(o.Value.ToString()) : o.Value);
            }).ToList();
        }

        /// <summary>
        /// 輸出變數到全域變數管理容器
        /// </summary>
        public virtual void OutputMapping()
        {
            // invokeState 儲存子任務狀態
            Result("invokeState", (int)State);
            // State, its display name, the message and, when an exception exists, its stack trace
            // are written as results on every call. This happens even without an invoker.
            Result("invokeStateName", State.DisplayValue());
            Result("invokeMessage", this.Message);
            if (Exception != null)
            {
                Result("invokeTrace", Exception.StackTrace);
            }
            

            if (Invoker != null && Results!=null)
            {

                // The context option bag is created on demand, because both mapping passes write
                // into it.
                if (Invoker.InvokeContext.Options == null)
                {
                    Invoker.InvokeContext.Options = new Dictionary<string, object>();
                }

                var mapped = new List<string>();
                // 從Result會來的值、mapKeyPattern來組每一個Tasks，需會過來的值已這個選項來做mapping
                var mapKeyPattern = this.GetOption<string>("mapKeyPattern", @"^\[(?<param>[\S]+)\]$");
                // Explicit mappings are task options such as "[result]" = "$Name", which copies
                // Results["result"] to the context option "$Name". Values are taken as they are,
                // without "$" resolution.
                var mappings = GetOptions(mapKeyPattern, false);


                if (mappings.Count > 0)
                {
                    foreach (var mapping in mappings)
                    {
                        Match match = Regex.Match(mapping.Key, mapKeyPattern);
                        if (match.Success)
                        {
                            var key = match.Groups["param"].ToString();

                            // The key is marked as mapped before its target is checked. An
                            // explicit mapping with an empty target therefore copies nothing and
                            // also stops the declared default mapping for that name.
                            mapped.Add(mapping.Key);
                            // 若在表達示內用符號表示，要進行轉換
                            var targetKey = mapping.Value?.ToString();
                            if (!string.IsNullOrEmpty(targetKey))
                            {
                                Logging($"Mapping " + targetKey + " = " + SubMessage(Results.GetValueOrDefault(key)?.ToString()), LogLevel.Debug);
                                Invoker.InvokeContext.Options[targetKey] = Results.GetValueOrDefault(key);
                            }
                            else
                            {
                                Logging("Not map " + mapping.Key, LogLevel.Debug);
                            }

                        }
                    }
                }


                // Declared bracket parameters without an explicit option fall back to their
                // DefaultValue as the target key. For example, "[result]" on ConsoleReadLineTask
                // writes Results["result"] to "$ConsoleLine".
                var unmapped = GetParameterDefinitionInternal().Where(p => !mapped.Contains(p.Name)).ToList();
                // 個別輸出任務執行結果
                foreach (var parameter in unmapped)
                {
                    Match match = Regex.Match(parameter.Name, mapKeyPattern);
                    if (match.Success)
                    {
                        var key = match.Groups["param"].ToString();

                        var val = Results.GetValueOrDefault(key);

                        var newKey = parameter.DefaultValue.ToString();

                        Logging($"Mapping " + newKey + " = " + SubMessage(val?.ToString()), LogLevel.Debug);
                        // The target key is written even when the result is missing, so the
                        // context receives null.
                        Invoker.InvokeContext.Options[newKey] = val;

                        
                    }
                }




            }

        }
        /// <summary>
        /// Caps log text at length characters, including the "..." suffix. With the default 5000, a
        /// 6000-character value is shown as 4997 characters plus "...". Null shows as empty.
        /// </summary>
        private string SubMessage(string message, int length = 5000)
        {
            if (message == null)
            {
                return "";
            }
            return message.Length > length - 3 ? message.Substring(0, length - 3) + "..." : message;
        }

        #region functions

        /// <summary>
        /// 記錄任務產出
        /// </summary>
        public void Result(string key, object value)
        {
            if (Results == null)
            {
                Results = new Dictionary<string, object>();
            }
            // Writing an existing key overwrites its earlier value.
            Results[key] = value;

        }

        private int _runCount = 0;

        /// <summary>
        /// 重置執行動作
        /// </summary>
        public void ResetState()
        {
            // Resetting a task that is not Empty flags StateChanged as true from then on. On an
            // already Empty task that has no recorded origin, Empty is recorded as the origin, so
            // a later assignment counts as a change.
            if (State != TaskState.Empty)
            {
                Logging($"Task state reseted from {State}", LogLevel.Information);
                _stateWasReset = true;
                State = TaskState.Empty;
            }
            else {
                if (_originState == null)
                {
                    _originState = TaskState.Empty;
                }
            }


        }

        /// <summary>
        /// 表示遇到错误
        /// </summary>
        protected void Trace(Exception ex)
        {
            // When there is an inner exception, its message and stack trace are logged instead of
            // the outer stack trace.
            Logging(ex.Message, LogLevel.Error, TaskState.Failed, true);
            if (ex.InnerException != null)
            {
                Logging(ex.InnerException.Message, LogLevel.Error, TaskState.Failed, true);
                Logging(ex.InnerException.StackTrace, LogLevel.Trace, TaskState.Failed, true);
            }
            else
            {
                Logging(ex.StackTrace, LogLevel.Trace, TaskState.Failed, true);
            }
        }
        protected List<LogItem> _logs = new List<LogItem>();

        protected List<LogData> _childsLog = new List<LogData>();
        #region IDisposable Support

        private bool disposedValue = false; // 偵測多餘的呼叫


        /// <summary>
        /// Managed members are released only when disposing is true. The flag makes repeated calls
        /// do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _cts?.Dispose();
                    Options?.Clear();
                    _logs?.Clear();
                    Results?.Clear();
                }

                disposedValue = true;
            }
        }

        ~WfTask()
        {
            // The finalizer path releases nothing and only sets the disposed flag.
            Dispose(false);
        }

        // 加入這段程式碼的目的在正確實作可處置的模式。
        public void Dispose()
        {
            Dispose(true);
            // Disposal has already run, so the finalizer is skipped.
            GC.SuppressFinalize(this);
        }
        #endregion
        #endregion
    }
}
