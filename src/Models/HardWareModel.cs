/*
 * A class with only an empty parameterless constructor, holding no state.
 */
using Milevan.Managers;

namespace Milevan.Models
{
    class HardWareModel
    {


        public HardWareModel()
        {

        }
    }
}
