/*
 * Runs the engine's update sequence from the console, printing each step's result and every Notify
 * event, so the engine can be watched without the window.
 */
using System;
using EvreRio;
using VelroRio.Filter;

namespace VelroRioExample
{
    /// <summary>
    /// Drives the engine through an update as the window does, printing every event:
    /// check, research, the update list, prepare, run; with "rollback", rolls back a run that stopped.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            UpdateMain engine = new UpdateMain();
            engine.Notify += delegate(UpdateControlEventArgs e)
            {
                Console.WriteLine("  event {0} {1} {2}", e.State, e.Result, e.Value);
            };

            // With "rollback" as the first argument, only DoRollback and Clear run, and the exit
            // code is 0 whatever DoRollback returns.
            if (0 < args.Length && "rollback" == args[0])
            {
                Console.WriteLine("DoRollback: {0}", engine.DoRollback());
                engine.Clear();
                return 0;
            }

            Console.WriteLine("IsOccurUpdate: {0}", engine.IsOccurUpdate());
            UpdateServerResult result = engine.Research();
            Console.WriteLine("Research: {0}", result);
            // The list is printed even when Research did not return OK.
            foreach (UpdateItem package in engine.GetUpdateList())
            {
                Console.WriteLine("package {0} ({1}) {2} -> {3}", package.GetProduct(), package.GetName(), package.GetInstallVersion(), package.GetUpdateVersion());
                foreach (IProductItemBase product in package.GetProductList())
                {
                    Console.WriteLine("  product {0}: {1} -> {2}, deltas {3}..{4}", product.GetName(), product.GetOldVersion(), product.GetNewVersion(), product.GetBeginDeltaIndex(), product.GetEndDeltaIndex());
                }
            }

            // Each later step runs only if the one before returned OK, and result keeps the code
            // of the last step that ran.
            if (UpdateServerResult.OK == result)
            {
                result = engine.IsPrepareDoUpdate();
                Console.WriteLine("IsPrepareDoUpdate: {0}", result);
                if (UpdateServerResult.OK == result)
                {
                    result = engine.RunUpdate();
                    Console.WriteLine("RunUpdate: {0}", result);
                }
            }

            engine.Clear();
            // The exit code is 0 for OK or Success_No_Update and 1 otherwise. For example, if
            // Research returns Success_No_Update, prepare and run are skipped and the exit code is
            // 0.
            return UpdateServerResult.OK == result || UpdateServerResult.Success_No_Update == result ? 0 : 1;
        }
    }
}
