using System;
using System.Collections.Generic;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Constructs;
using MimeKit;

namespace AutoMate.Plugins.Email.Exchange
{
    /// <summary>
    /// Exchange WebDAV (not written yet).
    /// </summary>
    public class WebdavClient : ExchangeMailbox
    {
        public WebdavClient(ExchangeServerConstruct server)
        {
        }

        public override void Connect() { throw new NotImplementedException(); }
        public override void SendEmail(MessageConstruct message) { throw new NotImplementedException(); }
        protected override IList<String> MessageIds() { throw new NotImplementedException(); }
        protected override MimeMessage GetMime(String id) { throw new NotImplementedException(); }
        protected override DateTime Received(String id, MimeMessage message) { throw new NotImplementedException(); }
        protected override void Delete(IList<String> ids) { throw new NotImplementedException(); }
        protected override List<Dictionary<String, String>> ListObjects(ExchangeObjectType type) { throw new NotImplementedException(); }
        protected override String CreateObject(ExchangeObjectType type, Dictionary<String, String> values) { throw new NotImplementedException(); }
        protected override void UpdateObject(String id, ExchangeObjectType type, Dictionary<String, String> values) { throw new NotImplementedException(); }
        protected override String MoveObject(String id, String folder) { throw new NotImplementedException(); }
    }
}
