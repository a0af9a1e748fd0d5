/*
 * Stages of an update that each progress report is tagged with.
 */
using System.Windows.Forms;

namespace TrainEdgeLauncher {
    public enum Phase { Idle, Checking, Downloading, Finishing }
}
