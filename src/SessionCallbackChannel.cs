using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Agent.ServiceCore
{
    /// <summary>
    /// Mono's dispatcher wraps every incoming message in a new callback channel, where .NET gives
    /// all calls of a session the same one, and that channel is not even equal to itself. The
    /// services keep a client's channel in lists and dictionaries and look it up again in later
    /// calls, so this behavior hands every call of a session one channel that is equal to itself.
    /// </summary>
    internal class SessionCallbackChannel : IServiceBehavior, IDispatchMessageInspector
    {
        private static readonly FieldInfo ChannelField = typeof(OperationContext).GetField("channel", BindingFlags.NonPublic | BindingFlags.Instance);

        private readonly Dictionary<string, IContextChannel> channels = new Dictionary<string, IContextChannel>();

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
            {
                foreach (var endpoint in channelDispatcher.Endpoints)
                {
                    endpoint.DispatchRuntime.MessageInspectors.Add(this);
                }
            }
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            var context = OperationContext.Current;
            if (ChannelField != null && context != null && context.SessionId != null)
            {
                lock (channels)
                {
                    IContextChannel first;
                    if (channels.TryGetValue(context.SessionId, out first))
                    {
                        ChannelField.SetValue(context, first);
                    }
                    else
                    {
                        first = (IContextChannel)new SameChannel(context.Channel).GetTransparentProxy();
                        channels[context.SessionId] = first;
                        ChannelField.SetValue(context, first);
                    }
                }
            }
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        /// <summary>
        /// Passes every call on to Mono's channel, but is equal to itself only.
        /// </summary>
        private class SameChannel : RealProxy, IRemotingTypeInfo
        {
            private readonly object channel;

            public SameChannel(object channel) : base(typeof(IContextChannel))
            {
                this.channel = channel;
            }

            public string TypeName { get; set; }

            public bool CanCastTo(Type fromType, object o)
            {
                return fromType.IsInstanceOfType(channel);
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                if (call.MethodName == "Equals" && call.ArgCount == 1)
                {
                    return new ReturnMessage(ReferenceEquals(call.Args[0], GetTransparentProxy()), null, 0, call.LogicalCallContext, call);
                }
                try
                {
                    var result = call.MethodBase.Invoke(channel, call.Args);
                    return new ReturnMessage(result, call.Args, call.ArgCount, call.LogicalCallContext, call);
                }
                catch (TargetInvocationException ex)
                {
                    return new ReturnMessage(ex.InnerException, call);
                }
            }
        }
    }
}
