// Stand-in for Windows PowerShell's hosting API (System.Management.Automation) with the
// Exchange Management Shell snap-in: only the members that src/Form1.cs uses. The pipelines
// are run by Shell.cs over the organization in Organization.cs.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    /// <summary>
    /// Pipeline.Invoke does all the work: its script text, or else its added Command objects,
    /// becomes Shell stages, the objects written to Input (wrapped in a PSObject when they aren't
    /// one) feed the first stage, and Shell.Run's output is returned; PowerShell and Runspace only
    /// create and hold a Pipeline.
    /// </summary>
    public class PSPropertyInfo
    {
        internal PSPropertyInfo(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; set; }
    }

    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSPropertyInfo
    {
        private readonly List<T> members = new List<T>();

        internal void Add(T member) => members.Add(member);

        // A missing member is null, as in PowerShell.
        public T this[string name] =>
            members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));

        public IEnumerator<T> GetEnumerator() => members.GetEnumerator();
        Collections.IEnumerator Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PSObject
    {
        internal PSObject(object baseObject)
        {
            BaseObject = baseObject;
        }

        public object BaseObject { get; }
        public PSMemberInfoCollection<PSPropertyInfo> Properties { get; } = new PSMemberInfoCollection<PSPropertyInfo>();

        internal PSObject With(string name, object value)
        {
            Properties.Add(new PSPropertyInfo(name, value));
            return this;
        }

        public override string ToString() => BaseObject?.ToString() ?? "";
    }

    public class ScriptBlock
    {
        private ScriptBlock(string text)
        {
            Text = text;
        }

        internal string Text { get; }

        public static ScriptBlock Create(string script) => new ScriptBlock(script);

        public override string ToString() => Text;
    }

    public class PSSnapInInfo
    {
        internal PSSnapInInfo(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class CommandNotFoundException : Exception
    {
        public CommandNotFoundException(string name)
            : base("The term '" + name + "' is not recognized as the name of a cmdlet, function, script file, or operable program.")
        {
        }
    }

    public sealed class PowerShell : IDisposable
    {
        private readonly Pipeline pipeline = new Runspace().CreatePipeline();

        public static PowerShell Create() => new PowerShell();

        public PowerShell AddCommand(string cmdlet)
        {
            pipeline.Commands.Add(new Command(cmdlet));
            return this;
        }

        public Collection<PSObject> Invoke() => pipeline.Invoke();

        public void Dispose() => pipeline.Dispose();
    }
}

namespace System.Management.Automation.Runspaces
{
    public class PSSnapInException : Exception
    {
    }

    // The Exchange snap-in's cmdlets are always there (Organization.cs).
    public class RunspaceConfiguration
    {
        public static RunspaceConfiguration Create() => new RunspaceConfiguration();

        /// <summary>
        /// Loads nothing and always reports a null warning, whereas Windows PowerShell loads the
        /// named snap-in here.
        /// </summary>
        public PSSnapInInfo AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            return new PSSnapInInfo(name);
        }
    }

    public static class RunspaceFactory
    {
        /// <summary>
        /// The configuration is ignored, and every runspace is the same.
        /// </summary>
        public static Runspace CreateRunspace(RunspaceConfiguration configuration) => new Runspace();
    }

    public class Runspace : IDisposable
    {
        internal Runspace()
        {
        }

        /// <summary>
        /// Open does nothing; the organization file is read again at each Pipeline.Invoke.
        /// </summary>
        public void Open()
        {
        }

        public Pipeline CreatePipeline() => new Pipeline(null);

        public Pipeline CreatePipeline(string command) => new Pipeline(command);

        public void Dispose()
        {
        }
    }

    public class CommandParameter
    {
        internal CommandParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    public class CommandParameterCollection : Collection<CommandParameter>
    {
        public void Add(string name, object value) => Add(new CommandParameter(name, value));
    }

    public class Command
    {
        public Command(string command)
        {
            CommandText = command;
        }

        public string CommandText { get; }
        public CommandParameterCollection Parameters { get; } = new CommandParameterCollection();
    }

    public class CommandCollection : Collection<Command>
    {
    }

    public class PipelineWriter
    {
        internal readonly List<object> Objects = new List<object>();

        public bool Write(object obj)
        {
            Objects.Add(obj);
            return true;
        }

        public void Close()
        {
        }
    }

    public class Pipeline : IDisposable
    {
        private readonly string script;

        internal Pipeline(string script)
        {
            this.script = script;
        }

        public CommandCollection Commands { get; } = new CommandCollection();
        public PipelineWriter Input { get; } = new PipelineWriter();

        public Collection<PSObject> Invoke()
        {
            var input = Input.Objects.Select(o => o as PSObject ?? new PSObject(o));
            var stages = script != null ? Shell.Parse(script) : Commands.Select(Shell.Stage.Of).ToList();
            return new Collection<PSObject>(Shell.Run(stages, input).ToList());
        }

        public void Dispose()
        {
        }
    }
}
