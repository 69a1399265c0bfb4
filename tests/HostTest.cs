using System;
using System.IO;
using CoopBot.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CoopBot.Tests
{
    /// <summary>
    /// Each test lays a new floor in the example's host (the plug-in is started once a process, as the loader
    /// does) and runs steps as the example's command line does.
    /// </summary>
    public abstract class HostTest
    {
        protected static readonly string[] SummonGrunt = { "H", "DownArrow", "Return", "Return" };
        protected static readonly string[] SpawnMarine = { "H", "Return", "DownArrow", "DownArrow", "Return" };
        private readonly StringWriter m_out = new StringWriter();
        protected readonly Host Host;

        protected HostTest()
        {
            Console.SetOut(m_out);
            Host = new Host();
        }

        /// <summary>Runs the steps; returns what they printed.</summary>
        protected string Run(params string[] steps)
        {
            int from = m_out.GetStringBuilder().Length;
            Array.ForEach(steps, Host.Step);
            return m_out.ToString().Substring(from);
        }
    }
}
