/*
 * The base of every step class: PluginBase's entry point hands the local context to Execute as
 * one Run.
 */
using System;

namespace OpenFieldService.Plugins.Common
{
    public abstract class OfsPlugin : PluginBase
    {
        protected OfsPlugin(Type pluginClassName) : base(pluginClassName) { }

        protected override void ExecuteDataversePlugin(ILocalPluginContext localPluginContext)
        {
            Execute(new Run(localPluginContext));
        }

        protected abstract void Execute(Run run);
    }
}
