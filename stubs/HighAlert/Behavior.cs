// Stand-in for HighAlert's behaviour trees (HighAlert.Behavior): a blackboard of named variables,
// the tree that owns it, and nodes that tick with an input carrying the blackboard and the frame
// time and can be aborted.
using System.Collections.Generic;

namespace HighAlert.Behavior
{
    public class Blackboard
    {
        private readonly Dictionary<string, object> _variables = new Dictionary<string, object>();

        /// <summary>The variable's value, or null when it was never set.</summary>
        public object GetVariable(string key) => _variables.TryGetValue(key, out object value) ? value : null;

        public void SetVariable(string key, object value) { _variables[key] = value; }
    }

    public class BehaviorTree
    {
        public Blackboard Blackboard { get; } = new Blackboard();
    }

    public class NodeInput
    {
        public NodeInput(Blackboard blackboard, float deltaTime)
        {
            Blackboard = blackboard;
            DeltaTime = deltaTime;
        }

        public Blackboard Blackboard { get; }
        public float DeltaTime { get; }
    }

    public enum NodeStatus { Success, Failure, Running }

    public abstract class Node
    {
        public NodeStatus Tick(NodeInput input) => OnTick(input);

        public void Abort(Blackboard blackboard) => OnAbort(blackboard);

        protected abstract NodeStatus OnTick(NodeInput input);

        protected virtual void OnAbort(Blackboard blackboard) { }
    }
}
