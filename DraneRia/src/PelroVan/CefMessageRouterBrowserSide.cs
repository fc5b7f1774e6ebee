/*
 * Passes renderer messages named by QueryName to a Handler and sends replies back to the sending
 * frame. OnProcessMessageReceived reads a request id, query and custom data and hands them to
 * Handler.OnQuery. When a reply is wanted, it stores the frame and request id under a locally
 * generated callback id. Callback.Response posts OnCallback as a UI-thread task; OnCallback
 * removes that entry and sends success, response and the renderer's request id back in a message
 * of the same name.
 */
using System.Collections.Generic;

#nullable disable
namespace PelroVan
{
    public sealed class CefMessageRouterBrowserSide
    {
        public const string QueryName = "viewerQuery";

        private readonly Handler _handler;
        /// <summary>
        /// Post-incremented, so the first callback id is 0, then 1, 2 and so on.
        /// </summary>
        private int _queryIdGenerator;
        private readonly Dictionary<int, QueryInfo> _browserQueryInfoMap = new Dictionary<int, QueryInfo>();

        public CefMessageRouterBrowserSide(Handler handler)
        {
            _handler = handler;
        }

        public bool OnProcessMessageReceived(
            CefBrowser browser, CefFrame frame, CefProcessId sourceProcess,
            CefProcessMessage message)
        {
            if (message.Name == QueryName)
            {
                using (var argumentList = message.Arguments)
                {
                    // Request layout: index 0 is the renderer's request id, 1 the query text, 2
                    // the custom data.
                    var requestId = argumentList.GetInt(0);
                    var query = argumentList.GetString(1);
                    var customData = argumentList.GetString(2);

                    Callback callback = null;

                    var callbackId = 0;

                    // A request id of zero or less means no reply is wanted, so OnQuery receives a
                    // null callback and nothing is stored.
                    if (requestId > 0)
                    {
                        callbackId = _queryIdGenerator++;
                        callback = new Callback(this, callbackId);
                    }

                    _handler.OnQuery(query, customData, callback);

                    // The entry is added after OnQuery returns. A Response made inside OnQuery
                    // still finds it, because OnCallback runs later as a posted task.
                    if (requestId > 0)
                    {
                        _browserQueryInfoMap.Add(callbackId,
                            new QueryInfo()
                            {
                                RequestId = requestId,
                                Frame = frame,
                                Callback = callback,
                            });
                    }
                }

                // Returns true for every message with this name, whatever OnQuery returned.
                return true;
            }

            return false;
        }

        private void OnCallback(int queryId, bool success, string response)
        {
            // Ids that are unknown or already answered send nothing, so a second Response on the
            // same callback has no effect.
            if (_browserQueryInfoMap.TryGetValue(queryId, out var info))
            {
                _browserQueryInfoMap.Remove(queryId);
                SendQuerySuccess(info, success, response);
            }
        }

        private void SendQuerySuccess(QueryInfo info, bool success, string response)
        {
            SendQuerySuccess(info.Frame, info.RequestId, success, response);
        }

        private void SendQuerySuccess(CefFrame frame, int requestId, bool success, string response)
        {
            // If the frame is no longer valid, the reply is dropped.
            if (frame.IsValid)
            {
                using (var message = CefProcessMessage.Create(QueryName))
                {
                    using (var arguments = message.Arguments)
                    {
                        // Reply layout mirrors the request: index 0 request id, 1 success flag, 2
                        // response text.
                        arguments.SetInt(0, requestId);
                        arguments.SetBool(1, success);
                        arguments.SetString(2, response);
                    }

                    frame.SendProcessMessage(CefProcessId.Renderer, message);
                }
            }
        }

        public sealed class Callback
        {
            private CefMessageRouterBrowserSide _router;
            private readonly int _queryId;

            internal Callback(CefMessageRouterBrowserSide router, int queryId)
            {
                _router = router;
                _queryId = queryId;
            }

            /// <summary>
            /// Call on the UI thread
            /// </summary>
            public void Response(bool success, string response)
            {
                if (_router != null)
                {
                    Helpers.PostTask(CefThreadId.UI,
                        Helpers.Apply(_router.OnCallback, _queryId, success, response));
                }
            }

        }

        public class Handler
        {
            /// <summary>
            /// Called when a query has been posted. Execute on the CEF UI thread. |callback| can be
            /// executed either synchronously or asynchronously.
            /// </summary>
            public virtual bool OnQuery(string name, string request, Callback callback)
            {
                // The base implementation does nothing and returns false.
                return false;
            }

        }

        private class QueryInfo
        {
            public int RequestId;
            public CefFrame Frame;
            public Callback Callback;
        }
    }
}
