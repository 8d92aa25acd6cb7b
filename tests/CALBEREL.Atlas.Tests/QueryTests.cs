/*
 * Reflects over every concrete query node type and creates one of each. The test checks that
 * ReceiveVisitor makes exactly one call on the visitor, to the method named Visit plus the node's
 * type name, passing the node itself. It also checks that Clone keeps the node's type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using CALBEREL.Atlas.Query;
using Xunit;

namespace CALBEREL.Atlas.Tests
{
    public class QueryTests
    {
        /// <summary>
        /// RealProxy routes every call on IATQueryVisitor into Invoke, which records the method
        /// name and first argument and returns a null result, so no visitor class has to be
        /// written.
        /// </summary>
        private class RecordingVisitor : RealProxy
        {
            public readonly List<Tuple<string, object>> Calls = new List<Tuple<string, object>>();

            public RecordingVisitor() : base(typeof(IATQueryVisitor)) { }

            public override IMessage Invoke(IMessage a_msg)
            {
                var call = (IMethodCallMessage)a_msg;
                Calls.Add(Tuple.Create(call.MethodName, call.Args[0]));
                return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
            }
        }

        [Fact]
        public void EachNode_CallsItsOwnVisitMethod()
        {
            var nodeTypes = typeof(IATQueryElement).Assembly.GetTypes()
                .Where(t => typeof(IATQueryElement).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface).ToList();
            // Adding or removing a node type changes this count; each type also needs a public
            // parameterless constructor for CreateInstance below.
            Assert.Equal(21, nodeTypes.Count);

            foreach (var type in nodeTypes)
            {
                var recorder = new RecordingVisitor();
                var node = (IATQueryElement)Activator.CreateInstance(type);

                node.ReceiveVisitor((IATQueryVisitor)recorder.GetTransparentProxy());

                var call = Assert.Single(recorder.Calls);
                Assert.Equal("Visit" + type.Name, call.Item1);
                Assert.Same(node, call.Item2);
                Assert.IsType(type, node.Clone());
            }
        }
    }
}
