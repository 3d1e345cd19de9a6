/*
 * Graduation phases, where NotEnded, Graduating and Reached alias None, Upcoming and Graduated.
 */
using Evralix.Core;

namespace Evralix.CloudClient;

public enum GraduationPhase { None, Upcoming, Graduated, Expired, NotEnded = None, Graduating = Upcoming, Reached = Graduated }
