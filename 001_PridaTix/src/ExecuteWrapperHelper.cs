using System;

namespace PridaTix
{
    /// <summary>
    /// Runs an action and keeps an error in it from reaching the caller (it is only logged in
    /// debug mode).
    /// </summary>
    public static class ExecuteWrapperHelper
    {
        public static void Execute(Action action)
        {
            if (action == null) return;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №2620:   " + ex.Message);
                }
            }
        }
    }
}
