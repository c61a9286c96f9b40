// The example caller of HybrisService: USER PASSPHRASE COMMAND [ARGUMENTS], with the settings of App.config.
using System;
using System.Collections;
using System.IO;
using HybrisConnect.Component;
using HybrisConnect.Model;
using Newtonsoft.Json;

// Only HybrisException is caught, and it gives exit code 1; any other exception ends the program
// unhandled.
try
{
    var service = new HybrisService(args[0], args[1]);
    // Each command yields an enumerable for the single print loop below: list replies give their
    // list, and single tags are wrapped in a one-element array; search sends the two dates only
    // when both are given.
    IEnumerable items = args[2] switch
    {
        "projects" => (await service.GetHybisProject(args[3], args[4])).project,
        "search" => (args.Length > 5 ? await service.SearchHybisProject(args[3], args[4], args[5])
            : await service.SearchHybisProject(args[3])).project,
        "quotes" => (await service.GetQuotes(args[3])).quote,
        "tags" => (await service.GetHybisTags(args[3], args[4])).tag,
        "tag" => new[] { await service.GetHybisTag(args[3], args[4], args[5]) },
        "submit" => new[] { await service.SubmitTagsToHybris(File.ReadAllText(args[3])) },
        _ => throw new ArgumentException("Commands: projects, search, quotes, tags, tag, submit.")
    };
    // A null list prints nothing instead of throwing.
    foreach (var item in items ?? Array.Empty<object>())
        Console.WriteLine(JsonConvert.SerializeObject(item));
    return 0;
}
catch (HybrisException ex)
{
    Console.WriteLine(ex.ErrorCode + " " + ex.ErrorType + ": " + ex.ErrorDescription);
    return 1;
}
