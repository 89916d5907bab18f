# Stand-in for the caller's tool script that RunLeverageR sources from its tools folder.
# LeverageR reads dataDir/inputFileName (CSV with a header), fits lm(D) on a bootstrap sample of
# its rows numRep x numSim times and returns the largest hat value of each fit as a matrix.
LeverageR <- function(dataDir, inputFileName, D, numRep, numSim) {
  data <- read.csv(file.path(dataDir, inputFileName))
  formula <- as.formula(D)
  leverage <- function() {
    fit <- lm(formula, data = data[sample(nrow(data), replace = TRUE), , drop = FALSE])
    max(hatvalues(fit))
  }
  matrix(replicate(numRep * numSim, leverage()), nrow = numRep, ncol = numSim)
}
