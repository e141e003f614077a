/*
 * Attribute whose guid, hrid, stream template, mail-skip flag and parent the Extensions accessors
 * read back from EventTypeCommon members. The internal constructor limits applying it to this
 * assembly.
 */
using System;

namespace Melnotro.DxpAppServer.NotificationsCommon
{
    public class EventTypeInfoAttribute : Attribute
    {
        internal EventTypeInfoAttribute(string guid, string hrid)
        {
            Guid = guid;
            Hrid = hrid;
        }

        public string Guid { get; private set; }
        public string Hrid { get; private set; }        
        public string StreamTemplate { get; set; }
        public bool SkipSendMail { get; set; }
        /// <summary>
        /// Root here means no parent, as GetChilds treats it.
        /// </summary>
        public EventTypeCommon ParentEvent { get; set; }
    }
}
