/*
 * Reports a PureRef import result to the user through the status text and a transient notice, then
 * returns the result unchanged.
 */
using System.Net.Http;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using InRef.Collaboration.Protocol;
using InRef.Models.Assets;
using InRef.Services.Package;

namespace InRef.ViewModels;

public sealed partial class MainViewModel
{
	private PureRefImportResult BuildPureRefImportResult(PureRefImportResult result)
    {
        StatusText = result.Message;
        // A failed import gets the longer duration, 4800 rather than 3200, and error styling.
        ShowTransientStatus(result.Message, result.Success ? 3200 : 4800, isError: !result.Success);
        return result;
    }

}
