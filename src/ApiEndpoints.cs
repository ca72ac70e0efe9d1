using System;

namespace SpacePortRhino7
{
    //addresses of the online scenes service; SF_BASE_URL and SF_URL point them elsewhere
    public static class ApiEndpoints
    {
        public static string BaseUrl { get; } = Environment.GetEnvironmentVariable("SF_BASE_URL") ?? "https://api.scenes.example";
        public static string SfUrl { get; } = Environment.GetEnvironmentVariable("SF_URL") ?? "scenes.example";

        public const string Tenants = "/api/v1/tenants?email=";  //followed by the email
        public const string Auth = "/api/v1/plugin_auth";         //email=...&password=... go in the form body
        public const string Logout = "/api/v1/plugin_auth";
        public const string Scenes = "/api/v1/scenes";
        public const string SceneFiles = "/files";                //after Scenes + "/" + scene id
        public const string PublishScene = "/publish";            //after Scenes + "/" + scene id
    }
}
