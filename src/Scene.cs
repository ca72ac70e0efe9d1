namespace SpacePortRhino7
{
    //a scene of the logged in user, as listed by the scenes service
    public class Scene
    {
        public Scene(string name, int id, bool isPublished)
        {
            Name = name;
            ID = id;
            IsPublished = isPublished;
        }

        public string Name { get; }
        public int ID { get; }
        public bool IsPublished { get; set; } //true once the scene has been sent for processing
    }
}
