using Newtonsoft.Json;
namespace ElneNia.TM1.REST.Server.RESTUtils
{
   /// <summary>
   /// Converts an epoch value, given in seconds since Jan 1 1970 UTC, to a <see cref="DateTimeOffset"/>.
   /// </summary>
   public class EpochConverter : JsonConverter
   {
      /// <summary>
      /// Determines whether this instance can read.
      /// </summary>
      public override bool CanRead
      {
         get
         {
            return true;
         }
      }

      /// <summary>
      /// Determines whether this instance can convert the specified object type.
      /// </summary>
      /// <param name="objectType">Type of the object.</param>
      /// <returns>
      /// 	<c>true</c> if this instance can convert the specified object type; otherwise, <c>false</c>.
      /// </returns>
      public override bool CanConvert(Type objectType)
      {
         // Only DateTime targets are claimed, although ReadJson returns a DateTimeOffset.
         return objectType == typeof(DateTime);
      }

      /// <summary>
      /// Converts the json to a valid DateTimeOffset.
      /// </summary>
      /// <param name="reader">The reader.</param>
      /// <param name="objectType">Type of the object.</param>
      /// <param name="existingValue">The existing value of object being read.</param>
      /// <param name="serializer">The calling js serializer.</param>
      /// <returns>The object value.</returns>
      public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
      {
         // The token value is taken as whole seconds and scaled to milliseconds, so 1700000000
         // becomes 1700000000000 ms.
         if (reader.Value != null)
            return DateTimeOffset.FromUnixTimeMilliseconds((long)reader.Value * 1000);
         // A null token maps to the Unix epoch, not to MinValue.
         return DateTimeOffset.FromUnixTimeMilliseconds(0);
      }

      /// <summary>
      /// Writing is not supported.
      /// </summary>
      /// <param name="writer">The writer.</param>
      /// <param name="value">The value to write.</param>
      /// <param name="serializer">The calling serializer.</param>
      public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
      {
         // This converter is for reading only; serializing a matching value throws.
         throw new NotSupportedException();
      }
   }
}
