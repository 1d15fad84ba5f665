namespace Telvonex.RadarTracker.ObjectAnalysis
{
    /// <summary>
    ///     A radar scenario (profile); when made from a crossline event, also the object that triggered it.
    /// </summary>
    public class Scenario
    {
        public Scenario()
        {
        }

        public Scenario(int profileId, int objectId)
        {
            Id = profileId;
            ObjectId = objectId;
        }

        public int Id { get; set; }

        public int ObjectId { get; set; }

        public bool CorrectScenarioAndFrame(int scenarioId, int objectId)
        {
            return Id == scenarioId && ObjectId == objectId;
        }

        public bool HasBeenTriggered(int objectId)
        {
            return ObjectId == objectId;
        }
    }
}
