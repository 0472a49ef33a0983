// Stand-in for Cimetrix's CIMControlFramework (CCF): the services a component registers and the host's requests to them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Cimetrix.Value;

namespace Cimetrix.CimControlFramework.Notifications
{
    public enum ResponseCode
    {
        Success,
        Error,
    }

    public class Request
    {
        public Request(string component, string service)
        {
            Component = component;
            Service = service;
        }

        public string Component { get; }
        public string Service { get; }
        public Dictionary<string, CxValue> Parameters { get; } = new Dictionary<string, CxValue>();
    }

    public class Response
    {
        public Response(Request request, ResponseCode code, string text)
        {
            Request = request;
            Code = code;
            Text = text;
        }

        public Request Request { get; }
        public ResponseCode Code { get; }
        public string Text { get; }
    }

    public class RequestPostedEventArgs : EventArgs
    {
        public RequestPostedEventArgs(Request request)
        {
            Request = request;
        }

        public Request Request { get; }
    }

    public interface INotificationClientService
    {
        void RegisterService(string component, string service, string parameters, string description, EventHandler<RequestPostedEventArgs> handler);
        void PostResponse(Response response);
        Response PostRequest(Request request);
    }

    public class NotificationClientService : INotificationClientService
    {
        private readonly ConcurrentDictionary<(string, string), EventHandler<RequestPostedEventArgs>> _services = new();
        private readonly ConcurrentDictionary<Request, Response> _responses = new();

        public void RegisterService(string component, string service, string parameters, string description, EventHandler<RequestPostedEventArgs> handler)
        {
            _services[(component, service)] = handler;
        }

        public void PostResponse(Response response)
        {
            _responses[response.Request] = response;
        }

        public Response PostRequest(Request request)
        {
            if (!_services.TryGetValue((request.Component, request.Service), out EventHandler<RequestPostedEventArgs> handler))
            {
                return new Response(request, ResponseCode.Error, $"No service {request.Service} on {request.Component}");
            }
            handler(this, new RequestPostedEventArgs(request));
            _responses.TryRemove(request, out Response response);
            return response;
        }
    }
}
