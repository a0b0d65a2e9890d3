/*
 * Defines an asynchronous handler that receives a string-keyed context dictionary.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AspHost
{
    delegate Task AppHandler(IDictionary<string, object> context);
}
