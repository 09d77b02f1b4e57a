/*
 * Copies JSON values onto a model by name: each public field of T whose name equals a JSON key
 * gets that value unless the field's type is not serializable, and the same model is returned.
 */
using System;
using System.Reflection;
using Hyena.Json;

namespace ObvaTo {
  public static class JsonToObjectUtil {
    public static T deserializeObject<T>(JsonObject json, T result_model) {
      foreach (FieldInfo field in typeof(T).GetFields()) {
        foreach(var entry in json) {
          if (entry.Key.Equals(field.Name)) {
            if (field.FieldType.IsSerializable == false)
              break;
            field.SetValue(result_model, entry.Value);
            break;
          }
        }
      }
      return result_model;
    }
  }
}
