/*
 * Contract for putting text on the clipboard asynchronously.
 */
using System.Threading.Tasks;

namespace ObsaNo.Services.Interfaces;

public interface IClipboardService
{
    Task SetTextAsync(string text);
}
