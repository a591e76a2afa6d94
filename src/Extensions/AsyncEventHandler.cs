/*
 * Delegate for event handlers that return a Task the raiser can await.
 */
using System.Threading.Tasks;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Extensions
{
    public delegate Task AsyncEventHandler<in TEventArgs>(object sender, TEventArgs eventArgs);    
}
