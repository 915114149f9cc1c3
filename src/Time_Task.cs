/*
 * Wraps one System.Timers.Timer in a process-wide singleton that raises ExecuteTask each time the
 * timer elapses. Callers get it through Instance, subscribe to ExecuteTask, and then call Start;
 * Stop tears the timer down so it can be started again.
 */
using System.Web;

namespace CydeDex.WebAPI
{
    public class Time_Task
    {
        private System.Timers.Timer _timer = null;
        /// <summary>
        /// The value is in milliseconds, so the default of 1000 fires once a second. It is read
        /// only when Start creates the timer, so a later change has no effect until Stop and Start.
        /// </summary>
        private int _interval = 1000;
        #region 私有变量
        static Time_Task _task = null;
        #endregion

        public event System.Timers.ElapsedEventHandler ExecuteTask;

        #region 自定义属性
        /// <summary>
        /// 任务间隔时间
        /// </summary>
        public int Interval
        {
            get { return this._interval; }
            set { this._interval = value; }
        }
        #endregion
        #region 构造函数
        static Time_Task()
        {
            _task = null;
            _task = new Time_Task();
        }

        public static Time_Task Instance()
        {
            return _task;
        }

        /// <summary>
        /// 打开定时任务
        /// </summary>
        public void Start()
        {
            // Start does nothing while a timer exists, so repeated calls never create a second
            // timer.
            if (this._timer == null)
            {
                this._timer = new System.Timers.Timer(this._interval);
                this._timer.Elapsed += new System.Timers.ElapsedEventHandler(_timer_Elapsed);
                this._timer.Enabled = true;
                this._timer.Start();
            }
        }
        #endregion
        protected void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Elapsed runs on thread-pool threads, so handlers may run concurrently. With no
            // subscriber, the tick is dropped.
            if (this.ExecuteTask != null)
            {
                ExecuteTask(sender, e);
            }
        }
        /// <summary>
        /// 关闭定时任务
        /// </summary>
        public void Stop()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Dispose();
                // Clearing the field lets a later Start build a fresh timer.
                _timer = null;
            }
        }
    }
}
