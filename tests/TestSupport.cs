using System.Net;
using System.Reflection;

// Tests share fixed loopback ports, the WinForms thread and process-wide settings, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorneVex.Tests;

/// <summary>Calls the program's private members, and answers HTTP requests from a test's function.</summary>
static class Private
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    internal static object? Call(Type type, object? target, string name, params object?[] args) =>
        type.GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(target, args);

    internal static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, Any)!.GetValue(target)!;

    internal static Type Nested(Type outer, string name) => outer.GetNestedType(name, BindingFlags.NonPublic)!;
}

sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    internal readonly List<string> Requests = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        lock (Requests) Requests.Add(request.Method + " " + request.RequestUri);
        return Task.FromResult(answer(request));
    }

    internal static HttpResponseMessage Json(string body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") };
}
