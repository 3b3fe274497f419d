/*
 * Base postprocess that runs at order 0 and does nothing; the aim, parent-constraint and
 * driven-transform postprocesses override both.
 */
namespace Moon.Forsaken
{
    public class RiggingPostprocess : AnimationPostprocess
    {
        public override int Order => 0;

        public override void Process(float deltaTime)
        {
        }
    }
}
