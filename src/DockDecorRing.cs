namespace Broadside {
}      // Broadside
