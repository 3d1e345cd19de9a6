namespace Evralix.Audio;
