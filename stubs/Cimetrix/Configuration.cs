// Stand-in for Cimetrix's CIMControlFramework (CCF): parameter trees read from <tree>.xml in the program's folder.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Cimetrix.CimControlFramework.Configuration
{
    public class Parameter
    {
        public Parameter(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }
    }

    public class Branch
    {
        private readonly Dictionary<string, Parameter> _parameters;

        public Branch(IEnumerable<Parameter> parameters)
        {
            _parameters = parameters.ToDictionary(p => p.Name);
        }

        public Parameter GetParameter(string name)
        {
            return _parameters[name];
        }
    }

    public interface IConfigurationClientService
    {
        void RegisterParameterTree(string tree);
        void RegisterParameters(string branch);
        Branch GetBranch(string branch);
    }

    public class ConfigurationClientService : IConfigurationClientService
    {
        private readonly ConcurrentDictionary<string, XElement> _trees = new();
        private readonly ConcurrentDictionary<string, Branch> _branches = new();

        public void RegisterParameterTree(string tree)
        {
            _trees[tree] = XElement.Load(Path.Combine(AppContext.BaseDirectory, tree + ".xml"));
        }

        public void RegisterParameters(string branch)
        {
            string[] path = branch.Split('.');
            XElement element = _trees[path[0]];
            foreach (string name in path.Skip(1))
            {
                element = element.Element(name);
            }
            _branches[branch] = new Branch(element.Elements().Select(e => new Parameter(e.Name.LocalName, e.Value)));
        }

        public Branch GetBranch(string branch)
        {
            return _branches[branch];
        }
    }
}
