// Stand-in for the SpotifyAPI.Web library: the Web API models the app reads (Spotify's snake_case JSON).
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SpotifyAPI.Web
{
    public class CurrentlyPlayingContext
    {
        public string CurrentlyPlayingType { get; set; }

        /// <summary>FullTrack when the item's "type" is "track", FullEpisode for "episode".</summary>
        public IPlayableItem Item { get; set; }

        public PlayerDevice Device { get; set; }

        public bool IsPlaying { get; set; }

        public bool ShuffleState { get; set; }

        public string RepeatState { get; set; }

        public int ProgressMs { get; set; }
    }

    public class PlayerDevice
    {
        public string Name { get; set; }
    }

    public interface IPlayableItem
    {
    }

    public class FullTrack : IPlayableItem
    {
        public string Id { get; set; }

        public string Uri { get; set; }

        public string Name { get; set; }

        public int DurationMs { get; set; }

        public List<SimpleArtist> Artists { get; set; }

        public SimpleAlbum Album { get; set; }

        public Dictionary<string, string> ExternalIds { get; set; }

        public bool IsLocal { get; set; }
    }

    public class FullEpisode : IPlayableItem
    {
        public string Id { get; set; }

        public string Uri { get; set; }

        public string Name { get; set; }

        public int DurationMs { get; set; }
    }

    public class SimpleArtist
    {
        public string Name { get; set; }
    }

    public class SimpleAlbum
    {
        public string Name { get; set; }

        public List<SimpleArtist> Artists { get; set; }

        public List<Image> Images { get; set; }
    }

    public class Image
    {
        public string Url { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }
    }

    public class PrivateUser
    {
        public string Id { get; set; }

        public string Product { get; set; }
    }

    /// <summary>Picks the IPlayableItem type by the item's "type" field.</summary>
    internal sealed class PlayableItemConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType) => objectType == typeof(IPlayableItem);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            var item = JObject.Load(reader);
            switch ((string)item["type"])
            {
                case "track":
                    return item.ToObject<FullTrack>(serializer);
                case "episode":
                    return item.ToObject<FullEpisode>(serializer);
                default:
                    return null;
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
    }
}
