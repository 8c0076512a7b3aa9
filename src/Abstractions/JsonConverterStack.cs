/*
 * Serializes Stack<T> as a JSON array and keeps pop order across a round trip. Enumerating a stack
 * yields the top item first, so Write emits the items top-first. Read deserializes a list and
 * pushes it from last to first, which puts the first array element back on top. The factory finds
 * the element type by walking up base types, so classes derived from Stack<> are handled too.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AsyncHandlerManager.HTTPProvider.Abstractions;

public class StackConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert)
    {
        return GetStackItemType(typeToConvert) != null;
    }

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        var itemType = GetStackItemType(typeToConvert);
        return (JsonConverter)Activator.CreateInstance(
            typeof(StackConverter<,>).MakeGenericType(typeToConvert, itemType)
        );
    }

    /// <summary>
    /// Returns null when no Stack&lt;&gt; appears in the type or its base chain, which makes
    /// CanConvert return false.
    /// </summary>
    private static Type GetStackItemType(Type type)
    {
        while (type != null)
        {
            if (type.IsGenericType &&
                type.GetGenericTypeDefinition() == typeof(Stack<>))
                return type.GetGenericArguments()[0];

            type = type.BaseType;
        }

        return null;
    }
}

public class StackConverter<TItem> : StackConverter<Stack<TItem>, TItem>
{
}

public class StackConverter<TStack, TItem> : JsonConverter<TStack> where TStack : Stack<TItem>, new()
{
    public override TStack Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var list = JsonSerializer.Deserialize<List<TItem>>(ref reader, options);
        if (list == null)
            return default;

        // A plain Stack<TItem> is pre-sized to the list count, while a derived stack type is built
        // through its parameterless constructor.
        var stack = typeToConvert == typeof(Stack<TItem>)
            ? (TStack)(object)new Stack<TItem>(list.Count)
            : new TStack();

        // Example: the array [a, b, c] pushes c, then b, then a, so Pop returns a first, matching
        // the order Write produced.
        for (var i = list.Count - 1; i >= 0; i--)
            stack.Push(list[i]);

        return stack;
    }

    public override void Write(Utf8JsonWriter writer, TStack value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (TItem item in value)
            JsonSerializer.Serialize(writer, item, options);
        writer.WriteEndArray();
    }
}
