/*
 * Starts the Web API application. On startup it loads the log4net configuration and then registers
 * routes, filters and formatters through WebApiConfig.Register. The other lifecycle handlers have
 * empty bodies.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Web.Http;
using System.Timers;
using CydeDex.Cache;
using System.Net.Sockets;
using CydeDex.Model;
using CydeDex.utility;
using CydeDex.Sync;
using CydeDex.BLL;

namespace CydeDex.WebAPI
{
    public class Global : System.Web.HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {

            // Logging is configured first, so anything logged while WebApiConfig.Register runs
            // already has its appenders.
            log4net.Config.XmlConfigurator.Configure();//启动日志
            // GlobalConfiguration.Configure runs Register once against the shared
            // HttpConfiguration.
            GlobalConfiguration.Configure(WebApiConfig.Register);

        }

        /// <summary>
        /// Its signature matches System.Timers.ElapsedEventHandler, the type of
        /// Time_Task.ExecuteTask.
        /// </summary>
        private void Global_ExecuteTask(object sender, ElapsedEventArgs e)
        {
        }

        protected void Session_Start(object sender, EventArgs e)
        {

        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {

        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {

        }

        protected void Application_Error(object sender, EventArgs e)
        {

        }

        protected void Session_End(object sender, EventArgs e)
        {

        }

        protected void Application_End(object sender, EventArgs e)
        {

        }

    }
}
