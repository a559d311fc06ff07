using System;
using System.Collections.Generic;
using System.IO;

namespace CodiceApp.EventTracking
{
    /// <summary>
    /// The record of an event in the events file and in the upload to the events endpoint:
    /// application, name and type (int16 each), date (UTC ticks, int64) and extra info
    /// (length-prefixed UTF-8), one record after another.
    /// </summary>
    public static class EventModelSerialization
    {
        public static void Serialize(EventModel eventModel, BinaryWriter writer)
        {
            writer.Write(eventModel.Application);
            writer.Write(eventModel.EventName);
            writer.Write(eventModel.EventType);
            writer.Write(eventModel.Date.Ticks);
            writer.Write(eventModel.ExtraInfo ?? string.Empty);
        }

        public static List<EventModel> DeserializeAll(Stream stream)
        {
            List<EventModel> result = new List<EventModel>();

            using (BinaryReader reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true))
            {
                while (stream.Position < stream.Length)
                {
                    EventModel eventModel = new EventModel();
                    eventModel.Application = reader.ReadInt16();
                    eventModel.EventName = reader.ReadInt16();
                    eventModel.EventType = reader.ReadInt16();
                    eventModel.Date = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
                    eventModel.ExtraInfo = reader.ReadString();
                    result.Add(eventModel);
                }
            }

            return result;
        }
    }
}
