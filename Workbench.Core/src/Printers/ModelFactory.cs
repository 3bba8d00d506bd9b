/*
 * Builds a Model by passing the given name straight to its constructor.
 */
using System;

namespace Workbench.Core.Printers
{
    internal static class ModelFactory
    {
        internal static Model CreateModel(String modelName)
        {
            return new Model(modelName);
        }
        
             
    }
}
