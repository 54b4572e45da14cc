/*
 * Serializable account roles backed by int and numbered from zero in declared order, so reordering
 * the members changes their stored numbers.
 */
using System;

namespace Mitano.Enums
{
    [Serializable]
    public enum UserAccountType
    {
        Admin,
        Operator,
        Service,
        User
    }
}
