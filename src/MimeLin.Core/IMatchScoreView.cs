/*
 * Contract for showing blue and red painted areas, the claimable area and match times, or no
 * match.
 */
namespace MimeLin.Core
{
    public interface IMatchScoreView
    {
        void ShowMatch(float blueAreaSquareMetres, float redAreaSquareMetres, float claimableAreaSquareMetres, int elapsedSeconds, int remainingSeconds);
        void ShowNoMatch();
    }
}
