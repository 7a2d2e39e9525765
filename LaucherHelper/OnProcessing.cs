using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace BelneLia.RALLAREX.LaucherHelper
{
    /// <summary>
    /// The outside tools that a timer's helpers are running; Kill ends those still running.
    /// </summary>
    public class OnProcessing
    {
        private readonly List<Process> m_processes = new List<Process>();

        public void Register(Process process)
        {
            lock (m_processes)
            {
                m_processes.Add(process);
            }
        }

        public void Unregister(Process process)
        {
            lock (m_processes)
            {
                m_processes.Remove(process);
            }
        }

        public void Kill()
        {
            lock (m_processes)
            {
                foreach (Process process in m_processes)
                {
                    try
                    {
                        if (!process.HasExited)
                        {
                            process.Kill();
                        }
                    }
                    catch
                    {
                    }
                }
                m_processes.Clear();
            }
        }
    }

    /// <summary>
    /// Starts a tool of the application folder, registered in ProcessRegistry while it runs.
    /// </summary>
    public abstract class ToolHelper : IDisposable
    {
        public OnProcessing ProcessRegistry { get; set; }

        /// <summary>What the tool wrote to its standard output and error on its last run.</summary>
        protected string Output { get; private set; }

        /// <summary>Runs the tool and returns its exit code, -1 when it can't be started.</summary>
        protected int Run(string tool, string arguments)
        {
            Process process = new Process();
            process.StartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + tool;
            process.StartInfo.Arguments = arguments;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            StringBuilder output = new StringBuilder();
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            try
            {
                process.Start();
            }
            catch
            {
                return -1;
            }
            if (ProcessRegistry != null)
            {
                ProcessRegistry.Register(process);
            }
            process.StandardInput.Close();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // A thread aborted here leaves the process registered, for OnProcessing.Kill.
            process.WaitForExit();
            if (ProcessRegistry != null)
            {
                ProcessRegistry.Unregister(process);
            }
            Output = output.ToString();
            int exitCode = process.ExitCode;
            process.Dispose();
            return exitCode;
        }

        /// <summary>A file of the helper's own, deleted by Dispose.</summary>
        protected string WorkFile { get; set; }

        public virtual void Dispose()
        {
            try
            {
                if (WorkFile != null && File.Exists(WorkFile))
                {
                    File.Delete(WorkFile);
                }
            }
            catch
            {
            }
        }
    }
}
