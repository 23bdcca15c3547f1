/*
 * Fast accessors for members of other assemblies that are only reachable by name. Each accessor is
 * compiled once from an expression tree into a delegate, so the hot world-generation paths read
 * fields and call methods at delegate speed instead of through reflection on every call. A member
 * that cannot be found gives null (or throws, for a field the caller marks required).
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Watersheds.Patches;

public static class CompiledReflection
{
    public const BindingFlags Public = BindingFlags.Public | BindingFlags.Instance;
    public const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    private const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// Reads the named instance field of TInstance, converted to TField. A missing field throws
    /// when required and gives null otherwise.
    /// </summary>
    public static Func<TInstance, TField> InstanceFieldGetter<TInstance, TField>(string name, bool required)
    {
        FieldInfo field = typeof(TInstance).GetField(name, AnyInstance);
        if (field == null)
        {
            if (required) throw new MissingFieldException(typeof(TInstance).FullName, name);
            return null;
        }
        ParameterExpression instance = Expression.Parameter(typeof(TInstance), "instance");
        Expression read = Expression.Field(instance, field);
        return Expression.Lambda<Func<TInstance, TField>>(Convert(read, typeof(TField)), instance).Compile();
    }

    /// <summary>Reads the named instance field of an object of the given type; null when the type or field is missing.</summary>
    public static Func<object, T> ObjectFieldGetter<T>(Type type, string name)
    {
        FieldInfo field = type?.GetField(name, AnyInstance);
        if (field == null) return null;
        ParameterExpression instance = Expression.Parameter(typeof(object), "instance");
        Expression read = Expression.Field(Expression.Convert(instance, type), field);
        return Expression.Lambda<Func<object, T>>(Convert(read, typeof(T)), instance).Compile();
    }

    /// <summary>
    /// Calls the named instance method of the type with exactly the given parameter types and
    /// return type. TDelegate takes the instance (as object) first, then the method's arguments.
    /// Null when no such method exists.
    /// </summary>
    public static TDelegate InstanceMethodCaller<TDelegate>(Type type, string name, Type returnType, params Type[] paramTypes)
        where TDelegate : Delegate
    {
        MethodInfo method = type?.GetMethod(name, AnyInstance, null, paramTypes, null);
        if (method == null || method.ReturnType != returnType) return null;

        Type[] delegateParams = typeof(TDelegate).GetMethod("Invoke")!.GetParameters().Select(p => p.ParameterType).ToArray();
        if (delegateParams.Length != paramTypes.Length + 1) return null;

        ParameterExpression[] parameters = delegateParams.Select((t, i) => Expression.Parameter(t, "p" + i)).ToArray();
        Expression call = Expression.Call(
            Expression.Convert(parameters[0], type),
            method,
            paramTypes.Select((t, i) => Convert(parameters[i + 1], t)));
        Type delegateReturn = typeof(TDelegate).GetMethod("Invoke")!.ReturnType;
        Expression body = delegateReturn == typeof(void) ? call : Convert(call, delegateReturn);
        return Expression.Lambda<TDelegate>(body, parameters).Compile();
    }

    private static Expression Convert(Expression value, Type target)
        => value.Type == target ? value : Expression.Convert(value, target);
}
