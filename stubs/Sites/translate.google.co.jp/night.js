[[["それは小さな町の長く静かな夜で、","It was a long and quiet night in the small town,","",""],["谷の人々は","and the people of the valley","",""]],,"en"]
