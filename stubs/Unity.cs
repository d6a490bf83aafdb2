// Stand-in for Unity's engine: only the members this project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

/// <summary>
/// Imitates enough of Unity's objects, components and vector math to run the plugins in tests.
/// </summary>
public class Object { public string name = ""; }
public class Component : Object { public GameObject gameObject = null!; }
public class MonoBehaviour : Component { }

public class GameObject : Object
{
	readonly List<Component> _components = [];

	public GameObject(string name) => this.name = name;

	public T AddComponent<T>() where T : Component, new()
	{
		var component = new T { gameObject = this };
		_components.Add(component);
		Call(component, "Awake");
		// Start runs at once after Awake here; Unity defers it until before the first Update.
		Call(component, "Start");
		return component;
	}

	public T? GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
	public Component? GetComponent(Type type) => _components.Find(type.IsInstanceOfType);

	public void SendMessage(string methodName) => _components.ToList().ForEach(x => Call(x, methodName));

	static void Call(Component component, string methodName)
	{
		for (var type = component.GetType(); type is not null; type = type.BaseType)
		{
			if (type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is { } method)
			{
				method.Invoke(component, null);
				return;
			}
		}
	}
}

public struct Vector3(float x, float y, float z)
{
	public float x = x, y = y, z = z;
	public static Vector3 forward => new(0, 0, 1);
	public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
	public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
	public override readonly string ToString() => $"({x}, {y}, {z})";
}

public struct Quaternion(float x, float y, float z, float w)
{
	public float x = x, y = y, z = z, w = w;

	public static Vector3 operator *(Quaternion q, Vector3 v)
	{
		var (tx, ty, tz) = (2 * (q.y * v.z - q.z * v.y), 2 * (q.z * v.x - q.x * v.z), 2 * (q.x * v.y - q.y * v.x));
		return new(v.x + q.w * tx + q.y * tz - q.z * ty, v.y + q.w * ty + q.z * tx - q.x * tz, v.z + q.w * tz + q.x * ty - q.y * tx);
	}
}
