using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Jobs
{
    /// <summary>
    /// Serializer class needed for serialization of nullable DateTime types.
    /// </summary>
    public class NullableDateTimeSerializer :
        IBsonSerializer<DateTime?>
    {
        /// <summary>
        /// Gets the ValueType property.
        /// </summary>
        public Type ValueType => typeof(DateTime?);

        private DateTimeSerializer _serializer;

        /// <summary>
        /// Initializes a new instance of the <see cref="NullableDateTimeSerializer" /> class.
        /// </summary>
        public NullableDateTimeSerializer()
        {
            // checked documentation - wrote that DateTime saved as heading ISODate("XXXX-XX-XXTXX:XX:XXZ"), source: https://docs.mongodb.com/ruby-driver/master/bson/bson-types/date/ 
            _serializer = new DateTimeSerializer(DateTimeKind.Utc, BsonType.DateTime);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NullableDateTimeSerializer" /> class.
        /// </summary>
        /// <param name="dateOnly">flag to whether DateTime is date or not.</param>
        public NullableDateTimeSerializer(bool dateOnly)
        {
            _serializer = new DateTimeSerializer(dateOnly);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NullableDateTimeSerializer" /> class.
        /// </summary>
        /// <param name="representation">represents the BsonType representation of the dateTime.</param>
        public NullableDateTimeSerializer(BsonType representation)
        {
            _serializer = new DateTimeSerializer(representation);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NullableDateTimeSerializer" /> class.
        /// </summary>
        /// <param name="kind">represents branch of Datetime.</param>
        public NullableDateTimeSerializer(DateTimeKind kind)
        {
            _serializer = new DateTimeSerializer(kind);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NullableDateTimeSerializer" /> class.
        /// </summary>
        /// <param name="dateOnly">flag to whether DateTime is date or not.</param>
        /// <param name="representation">represents the BsonType representation of the dateTime.</param>
        public NullableDateTimeSerializer(bool dateOnly, BsonType representation)
        {
            _serializer = new DateTimeSerializer(dateOnly, representation);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NullableDateTimeSerializer" /> class.
        /// </summary>
        /// <param name="kind">represents branch of Datetime.</param>
        /// <param name="representation">represents the BsonType representation of the dateTime.</param>
        public NullableDateTimeSerializer(DateTimeKind kind, BsonType representation)
        {
            _serializer = new DateTimeSerializer(kind, representation);
        }

        /// <summary>
        /// Serializes the value.
        /// </summary>
        /// <param name="context">represents the serialization operations.</param>
        /// <param name="args">represents the serialization options.</param>
        /// <param name="value">represents DateTime to be serialized.</param>
        public void Serialize(BsonSerializationContext context, BsonSerializationArgs args, object value)
        {
            // A null or any non-DateTime value is written as BSON null, so callers never reach the
            // inner serializer with an empty date.
            if (!(value as DateTime?).HasValue)
            {
                context.Writer.WriteNull();
            }
            else
            {
                // The non-null value is handed to the wrapped DateTimeSerializer, so the kind and
                // representation chosen in the constructor apply only here.
                _serializer.Serialize(context, args, ((DateTime?)value).Value);
            }
        }

        /// <summary>
        /// Deserializes the context.
        /// </summary>
        /// <param name="context">represents the deserialization operations.</param>
        /// <param name="args">represents the deserialization options.</param>
        /// <returns>returns DateTime</returns>
        object IBsonSerializer.Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
        {
            // A stored null must be consumed with ReadNull before returning; otherwise the reader
            // stays on the element and the next read fails.
            if (context.Reader.CurrentBsonType == BsonType.Null)
            {
                context.Reader.ReadNull();
                return null;
            }
            else
            {
                // Every non-null BSON type goes to the wrapped serializer, which decides what it
                // accepts.
                return _serializer.Deserialize(context, args);
            }
        }

        /// <summary>
        /// Deserializes the context.
        /// </summary>
        /// <param name="context">Represents the deserialization operations.</param>
        /// <param name="args">Represents the deserialization options.</param>
        /// <returns>returns the nullable DateTime</returns>
        public DateTime? Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
        {
            // The typed overload routes through the untyped one so that null handling lives in one
            // place.
            return (DateTime?)((IBsonSerializer)this).Deserialize(context, args);
        }

        /// <summary>
        /// Serializes the value.
        /// </summary>
        /// <param name="context">Represents the serialization operations.</param>
        /// <param name="args">Represents the serialization options.</param>
        /// <param name="value">Represents the Nullable DateTime serializer.</param>
        public void Serialize(BsonSerializationContext context, BsonSerializationArgs args, DateTime? value)
        {
            // Boxing a null DateTime? yields a null object, which takes the WriteNull branch
            // above.
            Serialize(context, args, (object)value);
        }
    }
}
