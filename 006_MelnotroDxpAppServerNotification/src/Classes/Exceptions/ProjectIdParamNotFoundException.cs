/*
 * Exception whose message always reports the same fixed revision parameter name as not found.
 */
using System;

namespace Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Classes.Exceptions
{
    public class ProjectIdParamNotFoundException : Exception
    {
        /// <summary>
        /// Overriding Message means any text held by the base exception is never returned here.
        /// </summary>
        public override string Message
        {
            get { return string.Format("Revision parameter '{0}' not found", "melnotro.project.guid"); }
        }
    }
}
