/*
 * Bundles where and how a crate is set down: position, rotation, whether it floats, and the ship
 * riders, cart bed and cart place that go with it.
 */
using UnityEngine;

namespace Broadside
{
    public readonly struct KwCrateTarget
    {
        public readonly Vector3 At;
        public readonly Quaternion Turn;
        public readonly bool Afloat;
        public readonly KwShipRiders Ship;
        public readonly KwCartBed Cart;
        public readonly KwCartPlace Place;

        public KwCrateTarget(Vector3 at, Quaternion turn, bool afloat, KwShipRiders ship, KwCartBed cart, KwCartPlace place)
        {
            At = at;
            Turn = turn;
            Afloat = afloat;
            Ship = ship;
            Cart = cart;
            Place = place;
        }
    }
}
